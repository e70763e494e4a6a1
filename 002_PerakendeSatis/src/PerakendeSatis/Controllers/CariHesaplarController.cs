/*
 * Serves the Cari screens of an MVC application: it lists Cari records with a balance computed
 * from their CariHareket movements, creates, edits and deactivates them, records BakiyeEkleme and
 * OdemeAlma movements, soft-cancels movements, builds an analysis page, issues stock slips and
 * renders a QuestPDF statement. Each balance follows the same rule: the sum of non-cancelled
 * movements accepted by IsBorcOlusturanIslemTuru, minus the sum of non-cancelled OdemeAlma
 * movements. BuildCariDetayModel feeds both Details and CariOzetPdf, and ApplyCariHareketFilter
 * adds the date and type filtered subset next to the unfiltered totals. Write actions re-check
 * that the Cari exists and is active and report through TempData before redirecting, except the
 * stock slip action, which answers with JSON.
 */
using System.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PerakendeSatis.Data;
using PerakendeSatis.Filters;
using PerakendeSatis.Models;
using System.Text.Json;

namespace PerakendeSatis.Controllers;

public class CariHesaplarController : Controller
{
    /// <summary>
    /// Single context used by every action. Entities loaded without AsNoTracking are tracked, which
    /// is what lets Edit, PasifYap, HareketIptal and the stock slip path persist changes just by
    /// calling SaveChanges.
    /// </summary>
    private readonly AppDbContext _context;

    public CariHesaplarController(AppDbContext context)
    {
        _context = context;
        // QuestPDF's license is a process-wide static setting and must be set before GeneratePdf
        // runs; setting it here repeats the assignment on every controller construction, which is
        // harmless.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
    }

    public IActionResult Index(string? arama)
    {
        // Loads every movement of each listed Cari because the balance is computed in memory
        // below, not in SQL.
        var query = _context.Cariler
            .Include(x => x.Hareketler)
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(arama))
        {
            var aramaMetni = arama.Trim();
            // The search runs in the database query, so only matching Cari rows and their
            // movements are loaded.
            query = query.Where(x => x.AdSoyad.Contains(aramaMetni));
        }

        // Echoes the trimmed search text back to the view, or null when no search was given.
        ViewBag.AktifArama = arama?.Trim();

        // AsEnumerable moves evaluation into memory because GetActiveCariHareketler and
        // IsBorcOlusturanIslemTuru are C# methods. Example: BakiyeEkleme 500, CariStokFisiBorc
        // 200, OdemeAlma 300 and a cancelled ServisBorc 100 give debt 700, collections 300 and
        // GuncelBakiye 400. The list then puts active records first (true sorts above false when
        // descending), then sorts by name, then newest creation first.
        var cariler = query.AsEnumerable()
            .Select(x =>
            {
                var aktifHareketler = GetActiveCariHareketler(x.Hareketler);
                var toplamBorc = aktifHareketler
                    .Where(h => IsBorcOlusturanIslemTuru(h.IslemTuru))
                    .Sum(h => h.Tutar);

                var toplamTahsilat = aktifHareketler
                    .Where(h => h.IslemTuru == CariIslemTuru.OdemeAlma)
                    .Sum(h => h.Tutar);

                return new CariListeItemViewModel
                {
                    Id = x.Id,
                    AdSoyad = x.AdSoyad,
                    Telefon = x.Telefon,
                    AktifMi = x.AktifMi,
                    OlusturmaTarihi = x.OlusturmaTarihi,
                    GuncelBakiye = toplamBorc - toplamTahsilat
                };
            })
            .OrderByDescending(x => x.AktifMi)
            .ThenBy(x => x.AdSoyad)
            .ThenByDescending(x => x.OlusturmaTarihi)
            .ToList();

        return View(cariler);
    }

    public IActionResult CariAnaliz(DateTime? baslangicTarihi, DateTime? bitisTarihi)
    {
        // Invalid date ranges are handled inside the builder, which then sets FilterErrorMessage
        // instead of failing.
        var model = BuildCariAnalizModel(baslangicTarihi, bitisTarihi);
        return View(model);
    }

    public IActionResult Create()
    {
        // The empty form starts as active; the POST sets AktifMi to true again regardless of what
        // is posted.
        return View(new Cari { AktifMi = true });
    }

    [HttpPost]
    [ValidateAntiForgeryTokenUnlessClientTerminal]
    public IActionResult Create(Cari cari)
    {
        // Trims the name to an empty string and turns blank optional fields into null, so the view
        // shows cleaned values if validation fails.
        NormalizeCari(cari);

        if (!ModelState.IsValid)
        {
            return View(cari);
        }

        // Status and creation time come from the server and override anything the client posted
        // for them.
        cari.AktifMi = true;
        cari.OlusturmaTarihi = DateTime.Now;

        _context.Cariler.Add(cari);
        _context.SaveChanges();

        SetSuccessMessage("Cari basariyla eklendi.");
        return RedirectToAction("Index");
    }

    public IActionResult Edit(int id)
    {
        // Unknown ids go back to the list without a status message.
        var cari = _context.Cariler.Find(id);
        if (cari is not null)
        {
            return View(cari);
        }

        return RedirectToAction("Index");
    }

    [HttpPost]
    [ValidateAntiForgeryTokenUnlessClientTerminal]
    public IActionResult Edit(int id, Cari model)
    {
        // When the id is unknown, the method skips straight to the redirect, without saving or
        // showing a message.
        var cari = _context.Cariler.Find(id);
        if (cari is not null)
        {
            NormalizeCari(model);

            if (!ModelState.IsValid)
            {
                // The form does not edit these fields, so they are copied from the stored record
                // so the re-rendered view shows the real id, status and creation time.
                model.Id = id;
                model.AktifMi = cari.AktifMi;
                model.OlusturmaTarihi = cari.OlusturmaTarihi;
                return View(model);
            }

            // Only these four fields are copied onto the tracked entity; AktifMi and
            // OlusturmaTarihi cannot be changed through this form.
            cari.AdSoyad = model.AdSoyad;
            cari.Telefon = model.Telefon;
            cari.Adres = model.Adres;
            cari.Not = model.Not;

            _context.SaveChanges();
            SetSuccessMessage("Cari basariyla guncellendi.");
        }

        return RedirectToAction("Index");
    }

    [HttpPost]
    [ValidateAntiForgeryTokenUnlessClientTerminal]
    public IActionResult PasifYap(int id)
    {
        var cari = _context.Cariler.Find(id);
        if (cari is not null)
        {
            // Deactivation only flips the flag; the record and its movements stay. BakiyeEkle,
            // OdemeAlma and CariStokFisOlustur refuse inactive records, and Index lists them after
            // active ones.
            cari.AktifMi = false;
            _context.SaveChanges();
            SetSuccessMessage("Cari pasif duruma alindi.");
        }
        else
        {
            SetWarningMessage("Cari bulunamadi.");
        }

        return RedirectToAction("Index");
    }

    public IActionResult Details(int id, DateTime? baslangicTarihi, DateTime? bitisTarihi, CariIslemTuru? islemTuru)
    {
        // The screen shows newest movements first; the PDF builds the same model in ascending
        // order.
        var model = BuildCariDetayModel(id, hareketleriArtanTarihleSirala: false, baslangicTarihi, bitisTarihi, islemTuru);
        if (model is null)
        {
            SetWarningMessage("Cari bulunamadi.");
            return RedirectToAction("Index");
        }

        // Feeds the stock slip form: only active products with positive stock, sorted by name,
        // with BayiFiyati rounded to two decimals or left null when it is unset.
        var stokluUrunListesi = _context.Urunler
            .AsNoTracking()
            .Where(x => x.Aktif && x.Stok > 0)
            .OrderBy(x => x.Ad)
            .Select(x => new
            {
                x.Id,
                x.Barkod,
                x.Ad,
                x.Stok,
                BayiFiyati = x.BayiFiyati.HasValue ? decimal.Round(x.BayiFiyati.Value, 2) : (decimal?)null
            })
            .ToList();

        // Passed as a JSON string in ViewBag so client-side script in the view can build the slip
        // lines from it.
        ViewBag.CariStokUrunleriJson = JsonSerializer.Serialize(stokluUrunListesi);
        return View(model);
    }

    public IActionResult BakiyeEkle(int id)
    {
        // A non-null result is a redirect with a warning; null means the Cari exists and is
        // active.
        var garantiKontrolu = EnsureCariIslemYapilabilir(id);
        if (garantiKontrolu is not null)
        {
            return garantiKontrolu;
        }

        // The guard above ensures the record exists. Find serves it from the context's tracked
        // entities, so there is no second database round trip.
        var cari = _context.Cariler.Find(id)!;
        var model = new CariBakiyeEkleViewModel
        {
            CariId = cari.Id,
            CariAdSoyad = cari.AdSoyad,
            CariTelefon = cari.Telefon
        };

        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryTokenUnlessClientTerminal]
    public IActionResult BakiyeEkle(CariBakiyeEkleViewModel model)
    {
        // The POST repeats the existence and active checks because it can arrive without going
        // through the GET page.
        var cari = _context.Cariler.Find(model.CariId);
        if (cari is null)
        {
            SetWarningMessage("Cari bulunamadi.");
            return RedirectToAction("Index");
        }

        if (!cari.AktifMi)
        {
            SetWarningMessage("Pasif cari icin yeni islem eklenemez.");
            return RedirectToAction("Details", new { id = cari.Id });
        }

        // Display fields are reloaded from the database so posted values for them are ignored when
        // the form is shown again.
        model.CariAdSoyad = cari.AdSoyad;
        model.CariTelefon = cari.Telefon;
        // A blank Aciklama becomes an empty string while a blank EvrakNo becomes null, matching
        // how the stock slip path fills these fields.
        model.Aciklama = string.IsNullOrWhiteSpace(model.Aciklama) ? string.Empty : model.Aciklama.Trim();
        model.EvrakNo = string.IsNullOrWhiteSpace(model.EvrakNo) ? null : model.EvrakNo.Trim();

        if (!ModelState.IsValid)
        {
            return View(model);
        }

        // The null-forgiving Tutar access assumes a valid ModelState means an amount was posted.
        // The movement type is fixed to BakiyeEkleme, which IsBorcOlusturanIslemTuru counts as
        // debt.
        var hareket = new CariHareket
        {
            CariId = cari.Id,
            IslemTuru = CariIslemTuru.BakiyeEkleme,
            Tutar = model.Tutar!.Value,
            Aciklama = model.Aciklama,
            Tarih = DateTime.Now,
            EvrakNo = model.EvrakNo
        };

        _context.CariHareketler.Add(hareket);
        _context.SaveChanges();

        SetSuccessMessage("Bakiye basariyla eklendi.");
        return RedirectToAction("Details", new { id = cari.Id });
    }

    public IActionResult OdemeAl(int id)
    {
        var garantiKontrolu = EnsureCariIslemYapilabilir(id);
        if (garantiKontrolu is not null)
        {
            return garantiKontrolu;
        }

        var cari = _context.Cariler.Find(id)!;
        var model = new CariOdemeAlViewModel
        {
            CariId = cari.Id,
            CariAdSoyad = cari.AdSoyad,
            CariTelefon = cari.Telefon
        };

        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryTokenUnlessClientTerminal]
    public IActionResult OdemeAl(CariOdemeAlViewModel model)
    {
        // Mirrors BakiyeEkle step by step; the only difference is the OdemeAlma type, which is
        // subtracted from the balance instead of added.
        var cari = _context.Cariler.Find(model.CariId);
        if (cari is null)
        {
            SetWarningMessage("Cari bulunamadi.");
            return RedirectToAction("Index");
        }

        if (!cari.AktifMi)
        {
            SetWarningMessage("Pasif cari icin yeni islem eklenemez.");
            return RedirectToAction("Details", new { id = cari.Id });
        }

        model.CariAdSoyad = cari.AdSoyad;
        model.CariTelefon = cari.Telefon;
        model.Aciklama = string.IsNullOrWhiteSpace(model.Aciklama) ? string.Empty : model.Aciklama.Trim();
        model.EvrakNo = string.IsNullOrWhiteSpace(model.EvrakNo) ? null : model.EvrakNo.Trim();

        if (!ModelState.IsValid)
        {
            return View(model);
        }

        var hareket = new CariHareket
        {
            CariId = cari.Id,
            IslemTuru = CariIslemTuru.OdemeAlma,
            Tutar = model.Tutar!.Value,
            Aciklama = model.Aciklama,
            Tarih = DateTime.Now,
            EvrakNo = model.EvrakNo
        };

        _context.CariHareketler.Add(hareket);
        _context.SaveChanges();

        SetSuccessMessage("Odeme basariyla kaydedildi.");
        return RedirectToAction("Details", new { id = cari.Id });
    }

    public IActionResult HareketIptal(int id)
    {
        // Loads the movement with its Cari so the confirmation page can show the owner's name.
        var hareket = _context.CariHareketler
            .Include(x => x.Cari)
            .FirstOrDefault(x => x.Id == id);

        if (hareket is null)
        {
            SetWarningMessage("Gecersiz hareket.");
            return RedirectToAction("Index");
        }

        // A movement can be cancelled only once; a second attempt redirects with a warning and
        // leaves IptalTarihi and IptalAciklama as they were.
        if (hareket.IptalMi)
        {
            SetWarningMessage("Bu hareket zaten iptal edilmis.");
            return RedirectToAction("Details", new { id = hareket.CariId });
        }

        var model = new CariHareketIptalViewModel
        {
            CariId = hareket.CariId,
            HareketId = hareket.Id,
            CariAdSoyad = hareket.Cari.AdSoyad,
            IslemTuru = hareket.IslemTuru,
            Tutar = hareket.Tutar,
            Tarih = hareket.Tarih,
            Aciklama = hareket.Aciklama
        };

        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryTokenUnlessClientTerminal]
    public IActionResult HareketIptal(CariHareketIptalViewModel model)
    {
        // Looks up the movement again by the posted HareketId; the posted CariId and display
        // fields are not trusted.
        var hareket = _context.CariHareketler
            .Include(x => x.Cari)
            .FirstOrDefault(x => x.Id == model.HareketId);

        if (hareket is null)
        {
            SetWarningMessage("Gecersiz hareket.");
            return RedirectToAction("Index");
        }

        if (hareket.IptalMi)
        {
            SetWarningMessage("Bu hareket zaten iptal edilmis.");
            return RedirectToAction("Details", new { id = hareket.CariId });
        }

        // Overwrites every display field from the stored movement so a failed validation
        // re-renders real data.
        model.CariId = hareket.CariId;
        model.CariAdSoyad = hareket.Cari.AdSoyad;
        model.IslemTuru = hareket.IslemTuru;
        model.Tutar = hareket.Tutar;
        model.Tarih = hareket.Tarih;
        model.Aciklama = hareket.Aciklama;
        model.IptalAciklama = string.IsNullOrWhiteSpace(model.IptalAciklama) ? string.Empty : model.IptalAciklama.Trim();

        if (!ModelState.IsValid)
        {
            return View(model);
        }

        // Soft cancellation: the row remains and appears as "Iptal" in the PDF, but
        // GetActiveCariHareketler and the analysis query skip it, so it drops out of every total.
        // Only the movement row changes; products and stock slips are left as they are.
        hareket.IptalMi = true;
        hareket.IptalTarihi = DateTime.Now;
        hareket.IptalAciklama = model.IptalAciklama;

        _context.SaveChanges();

        SetSuccessMessage("Hareket basariyla iptal edildi.");
        return RedirectToAction("Details", new { id = hareket.CariId });
    }

    /// <summary>
    /// Exposed under the action name CariStokFisOlustur and bound from a JSON body. Every outcome,
    /// including validation failures and exceptions, is a JSON object with success and message
    /// rather than a redirect or error status.
    /// </summary>
    [HttpPost]
    [ActionName("CariStokFisOlustur")]
    public async Task<IActionResult> StoktanUrunVer([FromBody] CariStokFisOlusturRequest request)
    {
        // Null when the body is empty or cannot be bound to the request type.
        if (request is null)
        {
            return Json(new { success = false, message = "Gecersiz istek." });
        }

        var cari = await _context.Cariler.FirstOrDefaultAsync(x => x.Id == request.CariId);
        if (cari is null)
        {
            return Json(new { success = false, message = "Cari bulunamadi." });
        }

        if (!cari.AktifMi)
        {
            return Json(new { success = false, message = "Pasif cari icin stok fisi olusturulamaz." });
        }

        if (request.Kalemler is null || request.Kalemler.Count == 0)
        {
            return Json(new { success = false, message = "En az bir urun secilmelidir." });
        }

        var temizKalemler = request.Kalemler
            .Where(x => x is not null)
            .ToList();

        // Null entries are dropped first, so a count that differs from the posted list means the
        // request contained null lines.
        if (temizKalemler.Count != request.Kalemler.Count || temizKalemler.Any(x => x.UrunId <= 0))
        {
            return Json(new { success = false, message = "Gecersiz urun secimi var." });
        }

        if (temizKalemler.Any(x => x.Adet <= 0))
        {
            return Json(new { success = false, message = "Gecersiz adet. Tum kalemlerde adet 0'dan buyuk olmalidir." });
        }

        // Lines for the same product are merged: quantities add up and the last non-null posted
        // price wins. Example: (UrunId 5, Adet 2, BirimFiyat 10) and (5, 3, null) become (5, 5,
        // 10); if every price is null, BirimFiyat stays null and the product's BayiFiyati is used
        // later.
        var birlesikKalemler = temizKalemler
            .GroupBy(x => x.UrunId)
            .Select(x => new
            {
                UrunId = x.Key,
                Adet = x.Sum(y => y.Adet),
                BirimFiyat = x.Select(y => y.BirimFiyat).LastOrDefault(y => y.HasValue)
            })
            .ToList();

        var urunIdleri = birlesikKalemler
            .Select(x => x.UrunId)
            .ToList();

        // Products are loaded tracked, so the stock decrements made later inside the transaction
        // are saved.
        var urunler = await _context.Urunler
            .Where(x => urunIdleri.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id);

        // After grouping, the ids are distinct, so a smaller dictionary means at least one
        // requested product does not exist.
        if (urunler.Count != urunIdleri.Count)
        {
            return Json(new { success = false, message = "Bazi urunler bulunamadi." });
        }

        var stokFisDetaylari = new List<CariStokFisDetay>();
        var toplamTutar = 0m;

        // Every line is validated and priced before any write, so the first failure returns with
        // nothing saved.
        foreach (var kalem in birlesikKalemler)
        {
            var urun = urunler[kalem.UrunId];
            // Stock is compared with the merged quantity, so two lines of 3 against a stock of 5
            // are rejected.
            if (urun.Stok < kalem.Adet)
            {
                return Json(new { success = false, message = $"{urun.Ad} icin yeterli stok yok." });
            }

            // A posted price takes precedence over the product's stored BayiFiyati; zero or
            // negative prices are rejected either way.
            var secilenFiyat = kalem.BirimFiyat ?? urun.BayiFiyati;
            if (!secilenFiyat.HasValue)
            {
                return Json(new { success = false, message = $"{urun.Ad} icin bayi fiyati girilmeli." });
            }

            if (secilenFiyat.Value <= 0)
            {
                return Json(new { success = false, message = $"{urun.Ad} icin gecerli bayi fiyati girilmeli." });
            }

            // The unit price is rounded to two decimals with banker's rounding before multiplying.
            // Example: 12.345 becomes 12.34, and 3 units give a line total of 37.02. The grand
            // total is the sum of these rounded line totals.
            var birimFiyat = decimal.Round(secilenFiyat.Value, 2);
            var kalemToplam = decimal.Round(birimFiyat * kalem.Adet, 2);
            toplamTutar += kalemToplam;

            stokFisDetaylari.Add(new CariStokFisDetay
            {
                UrunId = urun.Id,
                Adet = kalem.Adet,
                BirimFiyat = birimFiyat,
                Toplam = kalemToplam
            });
        }

        toplamTutar = decimal.Round(toplamTutar, 2);

        // One transaction covers both SaveChangesAsync calls, so the slip, its lines, the stock
        // changes and the movement are committed together or not at all.
        await using var transaction = await _context.Database.BeginTransactionAsync();
        try
        {
            var stokFisi = new CariStokFis
            {
                CariId = cari.Id,
                Tarih = DateTime.Now,
                ToplamTutar = toplamTutar,
                Aciklama = string.IsNullOrWhiteSpace(request.Aciklama)
                    ? $"{cari.AdSoyad} cari hesabina stoktan urun verildi."
                    : request.Aciklama.Trim()
            };

            _context.CariStokFisleri.Add(stokFisi);
            // The first save assigns the slip's generated Id, which both the document number and
            // the detail rows' foreign key need.
            await _context.SaveChangesAsync();

            // Zero-pads the Id to six digits: Id 42 gives CSF-000042, while a seven-digit Id is
            // printed in full. BuildCariStokFisEvrakNo uses the same format for the PDF, so the
            // two must stay in sync.
            var evrakNo = $"CSF-{stokFisi.Id:000000}";

            foreach (var detay in stokFisDetaylari)
            {
                detay.CariStokFisId = stokFisi.Id;
                _context.CariStokFisDetaylari.Add(detay);
                // Decrements the tracked product entity in memory; the second SaveChangesAsync
                // writes it.
                urunler[detay.UrunId].Stok -= detay.Adet;
            }

            // Posts the slip total as a CariStokFisiBorc movement, which counts as debt. It reuses
            // the slip's timestamp and document number, so the statement can link the two.
            _context.CariHareketler.Add(new CariHareket
            {
                CariId = cari.Id,
                IslemTuru = CariIslemTuru.CariStokFisiBorc,
                Tutar = toplamTutar,
                Aciklama = $"{evrakNo} numarali cari stok fisinden urun verildi.",
                Tarih = stokFisi.Tarih,
                EvrakNo = evrakNo
            });

            await _context.SaveChangesAsync();
            await transaction.CommitAsync();

            return Json(new
            {
                success = true,
                message = "Cari stok fisi basariyla olusturuldu.",
                stokFisiId = stokFisi.Id,
                evrakNo
            });
        }
        catch (Exception ex)
        {
            // Rolling back also undoes the first save, so no slip is left without its movement.
            // The exception message is returned to the client as is.
            await transaction.RollbackAsync();

            return Json(new { success = false, message = $"Islem tamamlanamadi: {ex.Message}" });
        }
    }

    public IActionResult CariOzetPdf(int id, DateTime? baslangicTarihi, DateTime? bitisTarihi, CariIslemTuru? islemTuru)
    {
        // The statement lists movements oldest first, with the same filters the Details page
        // accepts.
        var model = BuildCariDetayModel(id, hareketleriArtanTarihleSirala: true, baslangicTarihi, bitisTarihi, islemTuru);
        if (model is null)
        {
            SetWarningMessage("Cari bulunamadi.");
            return RedirectToAction("Index");
        }

        // The whole document is described in this lambda, and GeneratePdf renders it to a byte
        // array in memory.
        var pdfBytes = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(24);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header().Column(column =>
                {
                    column.Item().Text("Cari Hesap Ekstresi").FontSize(20).SemiBold().FontColor(Colors.Blue.Darken2);
                    column.Item().Text(model.Cari.AdSoyad).FontSize(14).SemiBold();
                    column.Item().PaddingTop(4).Text($"Olusturma Tarihi: {FormatDateTime(model.Cari.OlusturmaTarihi)}");
                });

                page.Content().Column(column =>
                {
                    column.Spacing(12);

                    column.Item().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(12).Column(info =>
                    {
                        info.Spacing(6);
                        info.Item().Text($"Telefon: {DegerVeyaTire(model.Cari.Telefon)}");
                        info.Item().Text($"Adres: {DegerVeyaTire(model.Cari.Adres)}");
                        info.Item().Text($"Not: {DegerVeyaTire(model.Cari.Not)}");
                    });

                    column.Item().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(12).Column(filterInfo =>
                    {
                        filterInfo.Spacing(6);
                        filterInfo.Item().Text("Filtre Bilgisi").SemiBold();
                        filterInfo.Item().Text($"Baslangic Tarihi: {FormatDate(model.BaslangicTarihi)}");
                        filterInfo.Item().Text($"Bitis Tarihi: {FormatDate(model.BitisTarihi)}");
                        filterInfo.Item().Text($"Islem Turu: {FormatIslemTuruFilter(model.SeciliIslemTuru)}");
                    });

                    // These three cards use every active movement and ignore the filter; the next
                    // row shows the filtered figures.
                    column.Item().Row(row =>
                    {
                        row.RelativeItem().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(card =>
                        {
                            card.Item().Text("Toplam Borc").SemiBold();
                            card.Item().Text(model.ToplamBorc.ToString("C2")).FontSize(14).FontColor(Colors.Red.Darken2);
                        });

                        row.RelativeItem().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(card =>
                        {
                            card.Item().Text("Toplam Tahsilat").SemiBold();
                            card.Item().Text(model.ToplamTahsilat.ToString("C2")).FontSize(14).FontColor(Colors.Green.Darken2);
                        });

                        row.RelativeItem().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(card =>
                        {
                            card.Item().Text("Guncel Bakiye").SemiBold();
                            card.Item().Text(model.GuncelBakiye.ToString("C2")).FontSize(14).FontColor(Colors.Orange.Darken2);
                        });
                    });

                    // When the date range is invalid, ApplyCariHareketFilter leaves these totals
                    // at zero while the list below still shows all movements.
                    column.Item().Row(row =>
                    {
                        row.RelativeItem().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(card =>
                        {
                            card.Item().Text("Filtreli Toplam Borc").SemiBold();
                            card.Item().Text(model.FilterliToplamBorc.ToString("C2")).FontSize(14).FontColor(Colors.Red.Darken2);
                        });

                        row.RelativeItem().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(card =>
                        {
                            card.Item().Text("Filtreli Toplam Tahsilat").SemiBold();
                            card.Item().Text(model.FilterliToplamTahsilat.ToString("C2")).FontSize(14).FontColor(Colors.Green.Darken2);
                        });

                        row.RelativeItem().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(card =>
                        {
                            card.Item().Text("Filtreli Net Hareket").SemiBold();
                            card.Item().Text(model.FilterliNetHareket.ToString("C2")).FontSize(14).FontColor(Colors.Orange.Darken2);
                        });
                    });

                    column.Item().Text("Hareket Listesi").FontSize(13).SemiBold();

                    column.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // Six columns, each row below adds exactly six cells; constant widths
                            // are in points and the description column takes the remaining width.
                            columns.ConstantColumn(70);
                            columns.ConstantColumn(78);
                            columns.ConstantColumn(58);
                            columns.RelativeColumn(2);
                            columns.ConstantColumn(65);
                            columns.ConstantColumn(65);
                        });

                        table.Header(header =>
                        {
                            header.Cell().Element(TableHeaderStyle).Text("Tarih");
                            header.Cell().Element(TableHeaderStyle).Text("Islem");
                            header.Cell().Element(TableHeaderStyle).Text("Durum");
                            header.Cell().Element(TableHeaderStyle).Text("Aciklama");
                            header.Cell().Element(TableHeaderStyle).Text("Evrak");
                            header.Cell().Element(TableHeaderStyle).AlignRight().Text("Tutar");
                        });

                        // A single cell spanning all six columns keeps the table layout valid when
                        // there are no rows.
                        if (model.Hareketler.Count == 0)
                        {
                            table.Cell()
                                .ColumnSpan(6)
                                .Element(TableCellStyle)
                                .Text("Secili filtreye uygun hareket kaydi bulunmuyor.");
                        }
                        else
                        {
                            foreach (var hareket in model.Hareketler)
                            {
                                table.Cell().Element(TableCellStyle).Text(hareket.Tarih.ToString("dd.MM.yyyy"));
                                table.Cell().Element(TableCellStyle).Text(HareketTuruMetni(hareket.IslemTuru));
                                table.Cell().Element(TableCellStyle).Text(hareket.IptalMi ? "Iptal" : "Aktif");
                                // Cancelled movements show their cancellation reason and time
                                // appended to the description.
                                table.Cell().Element(TableCellStyle).Text(BuildPdfAciklama(hareket));
                                table.Cell().Element(TableCellStyle).Text(DegerVeyaTire(hareket.EvrakNo));
                                table.Cell().Element(TableCellStyle).AlignRight().Text(hareket.Tutar.ToString("C2"));
                            }
                        }
                    });

                    // Stock slips and service records are loaded per Cari without the date or type
                    // filter, so these sections list all of them.
                    if (model.StokFisleri.Any())
                    {
                        column.Item().Text("Stok Fisi Detaylari").FontSize(13).SemiBold();

                        foreach (var stokFisi in model.StokFisleri)
                        {
                            column.Item().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(fisColumn =>
                            {
                                fisColumn.Spacing(6);
                                fisColumn.Item().Text($"{BuildCariStokFisEvrakNo(stokFisi)} | {FormatDateTime(stokFisi.Tarih)}").SemiBold();
                                fisColumn.Item().Text($"Aciklama: {DegerVeyaTire(stokFisi.Aciklama)}");
                                fisColumn.Item().Text($"Toplam Tutar: {stokFisi.ToplamTutar:C2}");

                                fisColumn.Item().Table(table =>
                                {
                                    table.ColumnsDefinition(columns =>
                                    {
                                        columns.RelativeColumn(3);
                                        columns.ConstantColumn(60);
                                        columns.ConstantColumn(90);
                                        columns.ConstantColumn(90);
                                    });

                                    table.Header(header =>
                                    {
                                        header.Cell().Element(TableHeaderStyle).Text("Urun");
                                        header.Cell().Element(TableHeaderStyle).AlignRight().Text("Adet");
                                        header.Cell().Element(TableHeaderStyle).AlignRight().Text("Birim");
                                        header.Cell().Element(TableHeaderStyle).AlignRight().Text("Toplam");
                                    });

                                    // Lines are printed in insertion order by Id; a missing
                                    // product navigation prints "-".
                                    foreach (var detay in stokFisi.Detaylar.OrderBy(x => x.Id))
                                    {
                                        table.Cell().Element(TableCellStyle).Text(DegerVeyaTire(detay.Urun?.Ad));
                                        table.Cell().Element(TableCellStyle).AlignRight().Text(detay.Adet.ToString());
                                        table.Cell().Element(TableCellStyle).AlignRight().Text(detay.BirimFiyat.ToString("C2"));
                                        table.Cell().Element(TableCellStyle).AlignRight().Text(detay.Toplam.ToString("C2"));
                                    }
                                });
                            });
                        }
                    }

                    if (model.ServisKayitlari.Any())
                    {
                        column.Item().Text("Servis Kayitlari").FontSize(13).SemiBold();

                        column.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(55);
                                columns.ConstantColumn(72);
                                columns.RelativeColumn(2);
                                columns.RelativeColumn(2);
                                columns.ConstantColumn(72);
                                columns.ConstantColumn(70);
                            });

                            table.Header(header =>
                            {
                                header.Cell().Element(TableHeaderStyle).Text("No");
                                header.Cell().Element(TableHeaderStyle).Text("Giris");
                                header.Cell().Element(TableHeaderStyle).Text("Cihaz");
                                header.Cell().Element(TableHeaderStyle).Text("Durum");
                                header.Cell().Element(TableHeaderStyle).Text("Teslim");
                                header.Cell().Element(TableHeaderStyle).AlignRight().Text("Toplam");
                            });

                            foreach (var servis in model.ServisKayitlari)
                            {
                                table.Cell().Element(TableCellStyle).Text($"#{servis.Id}");
                                table.Cell().Element(TableCellStyle).Text(servis.GirisTarihi.ToString("dd.MM.yyyy"));
                                table.Cell().Element(TableCellStyle).Text(DegerVeyaTire(servis.Cihaz));
                                table.Cell().Element(TableCellStyle).Text(DegerVeyaTire(servis.Durum));
                                // Service records without a delivery date show "-".
                                table.Cell().Element(TableCellStyle).Text(servis.TeslimTarihi.HasValue ? servis.TeslimTarihi.Value.ToString("dd.MM.yyyy") : "-");
                                table.Cell().Element(TableCellStyle).AlignRight().Text(servis.ToplamUcret.ToString("C2"));
                            }
                        });
                    }
                });

                page.Footer()
                    .AlignCenter()
                    .Text(text =>
                    {
                        text.Span("PerakendeSatis Cari Hesap Ekstresi");
                        text.Span(" - ");
                        text.CurrentPageNumber();
                    });
            });
        }).GeneratePdf();

        // The file name carries the Cari id and local time to the second, for example
        // cari-hesap-ekstresi-7-20240101093000.pdf style names.
        return File(pdfBytes, "application/pdf", $"cari-hesap-ekstresi-{model.Cari.Id}-{DateTime.Now:yyyyMMddHHmmss}.pdf");
    }

    /// <summary>
    /// AdSoyad becomes an empty string when blank, while Telefon, Adres and Not become null, so
    /// blank optional fields are stored as null rather than whitespace.
    /// </summary>
    private void NormalizeCari(Cari cari)
    {
        cari.AdSoyad = string.IsNullOrWhiteSpace(cari.AdSoyad) ? string.Empty : cari.AdSoyad.Trim();
        cari.Telefon = string.IsNullOrWhiteSpace(cari.Telefon) ? null : cari.Telefon.Trim();
        cari.Adres = string.IsNullOrWhiteSpace(cari.Adres) ? null : cari.Adres.Trim();
        cari.Not = string.IsNullOrWhiteSpace(cari.Not) ? null : cari.Not.Trim();
    }

    /// <summary>
    /// Returns null only when the Cari does not exist. Headline totals always cover all active
    /// movements, while the Filterli figures and the returned list come from
    /// ApplyCariHareketFilter; the sort flag decides both list orders.
    /// </summary>
    private CariDetayViewModel? BuildCariDetayModel(
        int id,
        bool hareketleriArtanTarihleSirala,
        DateTime? baslangicTarihi,
        DateTime? bitisTarihi,
        CariIslemTuru? islemTuru)
    {
        var cari = _context.Cariler
            .Include(x => x.Hareketler)
            .FirstOrDefault(x => x.Id == id);
        if (cari is null)
        {
            return null;
        }

        // Uses the guarded loader so the page and PDF still work when the stock slip tables are
        // absent.
        var stokFisleri = GetCariStokFisleriGuvenli(id);

        // Service records are read-only here, hence AsNoTracking, newest entry first with Id as
        // tie-breaker.
        var servisKayitlari = _context.Servisler
            .AsNoTracking()
            .Where(x => x.CariId == id)
            .OrderByDescending(x => x.GirisTarihi)
            .ThenByDescending(x => x.Id)
            .ToList();

        // Sorting once here means the filter receives an already ordered list; it sorts its result
        // again anyway.
        var hareketler = SortHareketler(cari.Hareketler, hareketleriArtanTarihleSirala);
        var aktifHareketler = GetActiveCariHareketler(hareketler);
        var toplamBorc = aktifHareketler
            .Where(x => IsBorcOlusturanIslemTuru(x.IslemTuru))
            .Sum(x => x.Tutar);
        var toplamTahsilat = aktifHareketler
            .Where(x => x.IslemTuru == CariIslemTuru.OdemeAlma)
            .Sum(x => x.Tutar);

        // The raw filter values are passed back unchanged to the view model so the form and PDF
        // can show what was requested.
        var filterResult = ApplyCariHareketFilter(hareketler, hareketleriArtanTarihleSirala, baslangicTarihi, bitisTarihi, islemTuru);

        return new CariDetayViewModel
        {
            Cari = cari,
            Hareketler = filterResult.Hareketler,
            ToplamBorc = toplamBorc,
            ToplamTahsilat = toplamTahsilat,
            GuncelBakiye = toplamBorc - toplamTahsilat,
            BaslangicTarihi = baslangicTarihi,
            BitisTarihi = bitisTarihi,
            SeciliIslemTuru = islemTuru,
            FilterliToplamBorc = filterResult.ToplamBorc,
            FilterliToplamTahsilat = filterResult.ToplamTahsilat,
            FilterliNetHareket = filterResult.NetHareket,
            FiltreGirildi = filterResult.FiltreGirildi,
            GecerliFiltreUygulandi = filterResult.Gecerli,
            FilterErrorMessage = filterResult.HataMesaji,
            StokFisleri = stokFisleri,
            ServisKayitlari = servisKayitlari
        };
    }

    /// <summary>
    /// Id breaks ties between movements with the same timestamp, so the order is stable across
    /// requests and the PDF.
    /// </summary>
    private static List<CariHareket> SortHareketler(IEnumerable<CariHareket> hareketler, bool artanSira)
    {
        if (artanSira)
        {
            return hareketler
                .OrderBy(x => x.Tarih)
                .ThenBy(x => x.Id)
                .ToList();
        }

        return hareketler
            .OrderByDescending(x => x.Tarih)
            .ThenByDescending(x => x.Id)
            .ToList();
    }

    /// <summary>
    /// Works on in-memory movements. FiltreGirildi tells whether any filter was supplied, Gecerli
    /// is false only for an inverted date range, and totals use only non-cancelled movements in the
    /// filtered set.
    /// </summary>
    private static CariFilterResult ApplyCariHareketFilter(
        IEnumerable<CariHareket> kaynakHareketler,
        bool hareketleriArtanTarihleSirala,
        DateTime? baslangicTarihi,
        DateTime? bitisTarihi,
        CariIslemTuru? islemTuru)
    {
        var filtreGirildi = baslangicTarihi.HasValue || bitisTarihi.HasValue || islemTuru.HasValue;
        var temelHareketler = kaynakHareketler.ToList();

        // Dates are compared by day only, so a start and end on the same day with different times
        // are accepted. An inverted range returns every movement with zero totals and an error
        // message instead of an empty list.
        if (baslangicTarihi.HasValue && bitisTarihi.HasValue && baslangicTarihi.Value.Date > bitisTarihi.Value.Date)
        {
            return new CariFilterResult
            {
                Hareketler = SortHareketler(temelHareketler, hareketleriArtanTarihleSirala),
                FiltreGirildi = filtreGirildi,
                Gecerli = false,
                HataMesaji = "Baslangic tarihi, bitis tarihinden buyuk olamaz."
            };
        }

        // AsQueryable over a list runs the Where clauses in memory; no database query happens
        // here.
        var filtreli = temelHareketler.AsQueryable();

        if (baslangicTarihi.HasValue)
        {
            filtreli = filtreli.Where(x => x.Tarih >= baslangicTarihi.Value.Date);
        }

        if (bitisTarihi.HasValue)
        {
            // The end bound is exclusive midnight of the following day, so a movement at 23:59 on
            // the end date is included.
            filtreli = filtreli.Where(x => x.Tarih < bitisTarihi.Value.Date.AddDays(1));
        }

        if (islemTuru.HasValue)
        {
            filtreli = filtreli.Where(x => x.IslemTuru == islemTuru.Value);
        }

        // The type filter may select cancelled movements, which stay in the list but are excluded
        // from the sums through GetActiveCariHareketler.
        var sonuclar = SortHareketler(filtreli.ToList(), hareketleriArtanTarihleSirala);
        var aktifSonuclar = GetActiveCariHareketler(sonuclar);
        var filterliBorc = aktifSonuclar
            .Where(x => IsBorcOlusturanIslemTuru(x.IslemTuru))
            .Sum(x => x.Tutar);
        var filterliTahsilat = aktifSonuclar
            .Where(x => x.IslemTuru == CariIslemTuru.OdemeAlma)
            .Sum(x => x.Tutar);

        return new CariFilterResult
        {
            Hareketler = sonuclar,
            ToplamBorc = filterliBorc,
            ToplamTahsilat = filterliTahsilat,
            NetHareket = filterliBorc - filterliTahsilat,
            FiltreGirildi = filtreGirildi,
            Gecerli = true
        };
    }

    /// <summary>
    /// Display labels for the PDF; any value not listed, including future enum members, prints as
    /// "Diger".
    /// </summary>
    private static string HareketTuruMetni(CariIslemTuru islemTuru)
    {
        return islemTuru switch
        {
            CariIslemTuru.BakiyeEkleme => "Borc Ekleme",
            CariIslemTuru.OdemeAlma => "Tahsilat",
            CariIslemTuru.CihazSatisi => "Cihaz Satisi",
            CariIslemTuru.CariStokFisiBorc => "Stok Fisi Borc",
            CariIslemTuru.ServisBorc => "Servis Borc",
            _ => "Diger"
        };
    }

    /// <summary>
    /// A missing type filter prints as "Tumu".
    /// </summary>
    private static string FormatIslemTuruFilter(CariIslemTuru? islemTuru)
    {
        return islemTuru.HasValue ? HareketTuruMetni(islemTuru.Value) : "Tumu";
    }

    /// <summary>
    /// A missing date bound prints as "Tumu", meaning that side of the range is open.
    /// </summary>
    private static string FormatDate(DateTime? value)
    {
        return value.HasValue ? value.Value.ToString("dd.MM.yyyy") : "Tumu";
    }

    private static string FormatDateTime(DateTime value)
    {
        return value.ToString("dd.MM.yyyy HH:mm");
    }

    /// <summary>
    /// The Cari counts, overall totals, top debtors and status table cover all records and all
    /// active movements regardless of dates; only the Donemsel figures and EnCokOdemeYapanCariler
    /// depend on the date range.
    /// </summary>
    private CariAnalizViewModel BuildCariAnalizModel(DateTime? baslangicTarihi, DateTime? bitisTarihi)
    {
        var cariler = _context.Cariler
            .Include(x => x.Hareketler)
            .ToList();

        var model = new CariAnalizViewModel
        {
            BaslangicTarihi = baslangicTarihi,
            BitisTarihi = bitisTarihi,
            FiltreAktif = baslangicTarihi.HasValue || bitisTarihi.HasValue,
            ToplamCariSayisi = cariler.Count,
            AktifCariSayisi = cariler.Count(x => x.AktifMi),
            PasifCariSayisi = cariler.Count(x => !x.AktifMi)
        };

        // One row per Cari, built by the same balance rule used by Index and Details.
        var cariSatirlari = cariler
            .Select(BuildCariAnalizSatiri)
            .ToList();

        model.ToplamBorc = cariSatirlari.Sum(x => x.ToplamBorc);
        model.ToplamTahsilat = cariSatirlari.Sum(x => x.ToplamTahsilat);
        model.ToplamAcikBakiye = cariSatirlari.Sum(x => x.GuncelBakiye);

        // Only positive balances qualify as debtors; the top 10 are kept, with name as tie-breaker
        // for equal balances.
        model.EnCokBorcluCariler = cariSatirlari
            .Where(x => x.GuncelBakiye > 0)
            .OrderByDescending(x => x.GuncelBakiye)
            .ThenBy(x => x.CariAdi)
            .Take(10)
            .ToList();

        model.CariDurumTablosu = cariSatirlari
            .OrderByDescending(x => x.GuncelBakiye)
            .ThenBy(x => x.CariAdi)
            .ToList();

        // On an inverted range the overall figures are already filled, and the period figures stay
        // at their defaults while the error message is shown.
        if (baslangicTarihi.HasValue && bitisTarihi.HasValue && baslangicTarihi.Value.Date > bitisTarihi.Value.Date)
        {
            model.FilterErrorMessage = "Baslangic tarihi, bitis tarihinden buyuk olamaz.";
            return model;
        }

        // Cancelled movements are excluded in SQL here, unlike the other paths, which filter them
        // in memory.
        var hareketler = _context.CariHareketler
            .Include(x => x.Cari)
            .Where(x => !x.IptalMi)
            .AsQueryable();

        if (baslangicTarihi.HasValue)
        {
            hareketler = hareketler.Where(x => x.Tarih >= baslangicTarihi.Value.Date);
        }

        if (bitisTarihi.HasValue)
        {
            hareketler = hareketler.Where(x => x.Tarih < bitisTarihi.Value.Date.AddDays(1));
        }

        // Materialized once so the several aggregations below run in memory on the same set.
        var donemHareketleri = hareketler.ToList();

        model.DonemselBorcToplami = donemHareketleri
            .Where(x => IsBorcOlusturanIslemTuru(x.IslemTuru))
            .Sum(x => x.Tutar);

        model.DonemselTahsilatToplami = donemHareketleri
            .Where(x => x.IslemTuru == CariIslemTuru.OdemeAlma)
            .Sum(x => x.Tutar);

        model.DonemselNetHareket = model.DonemselBorcToplami - model.DonemselTahsilatToplami;
        // Counts distinct Cari ids, so one Cari with several payments in the period counts once.
        model.DonemselOdemeAlinanCariSayisi = donemHareketleri
            .Where(x => x.IslemTuru == CariIslemTuru.OdemeAlma)
            .Select(x => x.CariId)
            .Distinct()
            .Count();
        model.DonemselBorcIslemYapilanCariSayisi = donemHareketleri
            .Where(x => IsBorcOlusturanIslemTuru(x.IslemTuru))
            .Select(x => x.CariId)
            .Distinct()
            .Count();

        // Groups by id and name together, so the name comes from the loaded Cari; the five largest
        // payers are kept with name as tie-breaker.
        model.EnCokOdemeYapanCariler = donemHareketleri
            .Where(x => x.IslemTuru == CariIslemTuru.OdemeAlma)
            .GroupBy(x => new { x.CariId, CariAdi = x.Cari.AdSoyad })
            .Select(x => new CariTahsilatOzetItemViewModel
            {
                CariId = x.Key.CariId,
                CariAdi = x.Key.CariAdi,
                TahsilatTutari = x.Sum(y => y.Tutar)
            })
            .OrderByDescending(x => x.TahsilatTutari)
            .ThenBy(x => x.CariAdi)
            .Take(5)
            .ToList();

        return model;
    }

    /// <summary>
    /// SonIslemTarihi is the timestamp of the latest non-cancelled movement; the cast to DateTime?
    /// makes it null rather than DateTime.MinValue when there are none.
    /// </summary>
    private static CariAnalizRowViewModel BuildCariAnalizSatiri(Cari cari)
    {
        var aktifHareketler = GetActiveCariHareketler(cari.Hareketler);
        var toplamBorc = aktifHareketler
            .Where(h => IsBorcOlusturanIslemTuru(h.IslemTuru))
            .Sum(h => h.Tutar);

        var toplamTahsilat = aktifHareketler
            .Where(h => h.IslemTuru == CariIslemTuru.OdemeAlma)
            .Sum(h => h.Tutar);

        return new CariAnalizRowViewModel
        {
            CariId = cari.Id,
            CariAdi = cari.AdSoyad,
            Telefon = cari.Telefon,
            ToplamBorc = toplamBorc,
            ToplamTahsilat = toplamTahsilat,
            GuncelBakiye = toplamBorc - toplamTahsilat,
            SonIslemTarihi = aktifHareketler
                .OrderByDescending(x => x.Tarih)
                .ThenByDescending(x => x.Id)
                .Select(x => (DateTime?)x.Tarih)
                .FirstOrDefault(),
            AktifMi = cari.AktifMi
        };
    }

    /// <summary>
    /// Returns a materialized list so the separate Sum calls that follow do not re-evaluate the
    /// filter each time.
    /// </summary>
    private static List<CariHareket> GetActiveCariHareketler(IEnumerable<CariHareket> hareketler)
    {
        return hareketler.Where(x => !x.IptalMi).ToList();
    }

    /// <summary>
    /// Always returns a list: empty when the tables are missing or when any exception occurs, so
    /// callers never see a database error from this part of the page.
    /// </summary>
    private List<CariStokFis> GetCariStokFisleriGuvenli(int cariId)
    {
        try
        {
            // Checking the schema first avoids running a query against tables that do not exist in
            // an older SQLite database.
            if (!CariStokFisTablolariVar())
            {
                return new List<CariStokFis>();
            }

            // Loads each slip with its lines and their products in one query, newest slip first.
            return _context.CariStokFisleri
                .AsNoTracking()
                .Where(x => x.CariId == cariId)
                .Include(x => x.Detaylar)
                    .ThenInclude(x => x.Urun)
                .OrderByDescending(x => x.Tarih)
                .ThenByDescending(x => x.Id)
                .ToList();
        }
        catch (SqliteException ex) when (ex.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase))
        {
            // A missing-table error raised by SQLite during the query itself also yields an empty
            // list.
            return new List<CariStokFis>();
        }
        catch
        {
            return new List<CariStokFis>();
        }
    }

    /// <summary>
    /// Queries SQLite's schema table directly and is true only when both slip tables exist; any
    /// exception, including on non-SQLite connections, yields false.
    /// </summary>
    private bool CariStokFisTablolariVar()
    {
        try
        {
            var connection = _context.Database.GetDbConnection();
            // Opens the shared connection only if it was closed, and closes it only in that case,
            // so a connection EF already holds open is left alone.
            var openedHere = connection.State != ConnectionState.Open;
            if (openedHere)
            {
                connection.Open();
            }

            using var command = connection.CreateCommand();
            command.CommandText = @"
SELECT COUNT(*)
FROM sqlite_master
WHERE type = 'table'
  AND name IN ('CariStokFisleri', 'CariStokFisDetaylari');";

            var result = command.ExecuteScalar();
            if (openedHere)
            {
                connection.Close();
            }

            // COUNT returns a long from SQLite, so Convert.ToInt32 is used; 2 means both names
            // were found.
            return Convert.ToInt32(result) == 2;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Defines which movement types add to debt. CihazSatisi and any other type not listed here
    /// count in neither debt nor collections, so they do not affect any balance.
    /// </summary>
    private static bool IsBorcOlusturanIslemTuru(CariIslemTuru islemTuru)
    {
        return islemTuru == CariIslemTuru.BakiyeEkleme
               || islemTuru == CariIslemTuru.CariStokFisiBorc
               || islemTuru == CariIslemTuru.ServisBorc;
    }

    /// <summary>
    /// Null or whitespace becomes "-"; other values are trimmed.
    /// </summary>
    private static string DegerVeyaTire(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
    }

    /// <summary>
    /// Active movements print their description unchanged. A cancelled one prints as "description /
    /// Iptal: reason (dd.MM.yyyy HH:mm)", with "-" standing in for a missing reason or date.
    /// </summary>
    private static string BuildPdfAciklama(CariHareket hareket)
    {
        if (!hareket.IptalMi)
        {
            return hareket.Aciklama;
        }

        var iptalTarihi = hareket.IptalTarihi.HasValue
            ? FormatDateTime(hareket.IptalTarihi.Value)
            : "-";

        return $"{hareket.Aciklama} / Iptal: {DegerVeyaTire(hareket.IptalAciklama)} ({iptalTarihi})";
    }

    /// <summary>
    /// Rebuilds the document number from the slip Id with the same six-digit padding used when the
    /// slip was created.
    /// </summary>
    private static string BuildCariStokFisEvrakNo(CariStokFis stokFisi)
    {
        return $"CSF-{stokFisi.Id:000000}";
    }

    /// <summary>
    /// Passed to Element() so all header cells share a grey background, full border and 6-point
    /// padding.
    /// </summary>
    private static IContainer TableHeaderStyle(IContainer container)
    {
        return container
            .Background(Colors.Grey.Lighten3)
            .Border(1)
            .BorderColor(Colors.Grey.Lighten1)
            .PaddingVertical(6)
            .PaddingHorizontal(6);
    }

    /// <summary>
    /// Body cells get only a bottom border, producing row separators instead of a full grid.
    /// </summary>
    private static IContainer TableCellStyle(IContainer container)
    {
        return container
            .BorderBottom(1)
            .BorderColor(Colors.Grey.Lighten2)
            .PaddingVertical(6)
            .PaddingHorizontal(6);
    }

    /// <summary>
    /// Shared guard for the GET pages of BakiyeEkle and OdemeAl: returns a redirect with a warning
    /// for a missing or inactive Cari, or null when the caller may continue.
    /// </summary>
    private IActionResult? EnsureCariIslemYapilabilir(int id)
    {
        var cari = _context.Cariler.Find(id);
        if (cari is null)
        {
            SetWarningMessage("Cari bulunamadi.");
            return RedirectToAction("Index");
        }

        if (!cari.AktifMi)
        {
            SetWarningMessage("Pasif cari icin yeni islem eklenemez.");
            return RedirectToAction("Details", new { id = cari.Id });
        }

        return null;
    }

    /// <summary>
    /// TempData keeps the message through the redirect that follows each call; StatusType tells the
    /// view how to style it.
    /// </summary>
    private void SetSuccessMessage(string message)
    {
        TempData["StatusMessage"] = message;
        TempData["StatusType"] = "success";
    }

    private void SetWarningMessage(string message)
    {
        TempData["StatusMessage"] = message;
        TempData["StatusType"] = "warning";
    }

    /// <summary>
    /// Result of ApplyCariHareketFilter. When Gecerli is false, the totals stay at zero and
    /// HataMesaji holds the reason.
    /// </summary>
    private sealed class CariFilterResult
    {
        public List<CariHareket> Hareketler { get; set; } = new();
        public decimal ToplamBorc { get; set; }
        public decimal ToplamTahsilat { get; set; }
        public decimal NetHareket { get; set; }
        public bool FiltreGirildi { get; set; }
        public bool Gecerli { get; set; }
        public string? HataMesaji { get; set; }
    }
}
