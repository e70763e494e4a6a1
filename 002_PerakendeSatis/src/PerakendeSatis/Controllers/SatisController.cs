/*
 * Handles the retail product sale flow and the combined sales history over one per-request
 * database context. Index lists sellable products, and Kurlar returns a rates snapshot as JSON.
 * SatisKaydet validates a JSON cart, checks stock, prices each line through ProductPricingService,
 * decrements stock and saves the sale in one transaction. Fis renders a receipt, Iptal cancels a
 * product sale and returns its stock, and Liste merges non-cancelled product and device sales into
 * one filtered, date-sorted list.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PerakendeSatis.Data;
using PerakendeSatis.Models;
using PerakendeSatis.Services;

namespace PerakendeSatis.Controllers;

public class SatisController : Controller
{
    /// <summary>
    /// Shared by every action; SatisKaydet and Iptal open a transaction on it before their writes.
    /// </summary>
    private readonly AppDbContext _context;

    public SatisController(AppDbContext context) { _context = context; }

    public IActionResult Index()
    {
        // Only products with Aktif set reach the view.
        var urunler = _context.Urunler.Where(x => x.Aktif).ToList();
        return View(urunler);
    }

    [HttpGet]
    public IActionResult Kurlar([FromServices] IMarketRates rates)
    {
        // no-store keeps browsers and proxies from reusing an earlier snapshot, so each call shows
        // what GetSnapshot returns now.
        Response.Headers.CacheControl = "no-store";
        return Json(rates.GetSnapshot());
    }

    /// <summary>
    /// Cart lines come from the JSON body. Every failure returns { basarili = false, mesaj }, and
    /// success returns { basarili = true, satisId }. The checks run in a fixed order, and each one
    /// stops the sale before any stock changes.
    /// </summary>
    [HttpPost]
    public IActionResult SatisKaydet(
        string odemeTipi,
        [FromBody] List<SatisKalem> kalemler,
        string quoteId = null)
    {
        if (string.IsNullOrWhiteSpace(odemeTipi))
        {
            return Json(new { basarili = false, mesaj = "Ödeme tipi seçilmedi." });
        }

        if (kalemler == null || !kalemler.Any())
        {
            return Json(new { basarili = false, mesaj = "Sepet boş." });
        }

        // One bad line rejects the whole cart: with three lines and one of them at Adet 0, two
        // lines remain, and 2 != 3 fails below.
        var gecerliKalemler = kalemler
            .Where(x => x.UrunId > 0 && x.Adet > 0 && x.Fiyat >= 0)
            .ToList();

        if (gecerliKalemler.Count != kalemler.Count)
        {
            return Json(new { basarili = false, mesaj = "Sepette geçersiz ürün bulundu." });
        }

        // The same product can appear on several lines, so ids are made distinct before the
        // row-count comparison at the lookup.
        var urunIdleri = gecerliKalemler.Select(x => x.UrunId).Distinct().ToList();

        // Every early return after this point disposes the transaction without Commit, so nothing
        // in it is kept.
        using var transaction = _context.Database.BeginTransaction();
        var urunler = _context.Urunler
            .Where(x => urunIdleri.Contains(x.Id))
            .ToDictionary(x => x.Id);

        // Fewer rows than distinct ids means at least one requested product does not exist.
        if (urunler.Count != urunIdleri.Count)
        {
            return Json(new { basarili = false, mesaj = "Bazı ürünler bulunamadı." });
        }

        foreach (var item in gecerliKalemler)
        {
            var urun = urunler[item.UrunId];
            // Stock is compared with the sum of all lines for that product, not with one line. Two
            // lines of 3 against a stock of 5 fail (6 > 5), even though each line fits alone. The
            // long cast keeps the sum from overflowing int.
            if (urun.Stok < gecerliKalemler.Where(x => x.UrunId == item.UrunId).Sum(x => (long)x.Adet))
            {
                return Json(new { basarili = false, mesaj = $"{urun.Ad} için yeterli stok yok." });
            }
        }

        var satis = new Satis
        {
            Kaynak = "Urun",
            Tarih = DateTime.Now,
            OdemeTipi = odemeTipi.Trim(),
            Kalemler = new List<SatisKalem>()
        };

        // The service builds each stored line from the product, the quantity, the client price and
        // quoteId. An InvalidOperationException from it becomes the failure message, and because
        // stock is only reduced afterwards, nothing has been modified yet.
        var fiyatlandirma = HttpContext.RequestServices.GetRequiredService<ProductPricingService>();
        try
        {
            foreach (var item in gecerliKalemler)
            {
                var urun = urunler[item.UrunId];
                satis.Kalemler.Add(fiyatlandirma.CreateSaleLine(urun, item.Adet, item.Fiyat, quoteId));
            }
        }
        catch (InvalidOperationException ex)
        {
            return Json(new { basarili = false, mesaj = ex.Message });
        }

        // Products are tracked entities, so these decrements are written by the SaveChanges below.
        foreach (var item in gecerliKalemler)
        {
            var urun = urunler[item.UrunId];
            urun.Stok -= item.Adet;
        }

        // The sale total is the sum of the line totals the pricing service produced, not of the
        // prices the client sent.
        satis.Toplam = satis.Kalemler.Sum(x => x.Toplam);
        _context.Satislar.Add(satis);
        // SaveChanges fills satis.Id, which the success response returns, and Commit makes the
        // stock and sale changes permanent together.
        _context.SaveChanges();
        transaction.Commit();

        return Json(new { basarili = true, satisId = satis.Id });
    }

    public IActionResult Fis(int id)
    {
        // A read-only load that includes lines and their products, so the receipt view can show
        // product names.
        var satis = _context.Satislar
            .AsNoTracking()
            .Include(x => x.Kalemler)
            .ThenInclude(x => x.Urun)
            .FirstOrDefault(x => x.Id == id);

        if (satis == null)
        {
            return NotFound();
        }

        // Passes the first settings row to the view, or null if the table is empty.
        ViewBag.Ayar = _context.Ayarlar.AsNoTracking().FirstOrDefault();

        return View(satis);
    }

    public IActionResult Liste(
        DateTime? baslangic = null,
        DateTime? bitis = null,
        string satisKaynagi = null,
        CihazSatisTipi? cihazSatisTipi = null,
        string tedarikci = null,
        string imeiArama = null)
    {
        // A reversed range is swapped, so a start of the 10th and an end of the 1st become the 1st
        // to the 10th.
        if (baslangic.HasValue && bitis.HasValue && baslangic.Value.Date > bitis.Value.Date)
        {
            var gecici = bitis;
            bitis = baslangic;
            baslangic = gecici;
        }

        // An empty source becomes "Tumu". Only "Cihaz" and "Urun" narrow the result below, so any
        // other value shows both kinds.
        var kaynak = string.IsNullOrWhiteSpace(satisKaynagi) ? "Tumu" : satisKaynagi.Trim();
        var seciliTedarikci = string.IsNullOrWhiteSpace(tedarikci) ? null : tedarikci.Trim();
        var aramaMetni = string.IsNullOrWhiteSpace(imeiArama)
            ? null
            : imeiArama.Trim();
        // Cancelled records are left out of both queries.
        IQueryable<Satis> satisQuery = _context.Satislar
            .AsNoTracking()
            .Include(x => x.Kalemler)
            .ThenInclude(x => x.Urun)
            .Where(x => !x.IptalMi)
            .AsQueryable();

        IQueryable<CihazSatis> cihazSatisQuery = _context.CihazSatislari
            .AsNoTracking()
            .Include(x => x.CihazUrun)
            .Include(x => x.CihazStok)
            .Where(x => !x.IptalMi)
            .AsQueryable();

        if (baslangic.HasValue)
        {
            satisQuery = satisQuery.Where(x => x.Tarih >= baslangic.Value.Date);
            cihazSatisQuery = cihazSatisQuery.Where(x => x.SatisTarihi >= baslangic.Value.Date);
        }

        if (bitis.HasValue)
        {
            // The end day is inclusive: an end of the 10th at 14:00 becomes "before midnight of
            // the 11th", which covers the whole 10th.
            var bitisExclusive = bitis.Value.Date.AddDays(1);
            satisQuery = satisQuery.Where(x => x.Tarih < bitisExclusive);
            cihazSatisQuery = cihazSatisQuery.Where(x => x.SatisTarihi < bitisExclusive);
        }

        if (cihazSatisTipi.HasValue)
        {
            cihazSatisQuery = cihazSatisQuery.Where(x => x.CihazSatisTipi == cihazSatisTipi.Value);
        }

        if (!string.IsNullOrWhiteSpace(seciliTedarikci))
        {
            cihazSatisQuery = cihazSatisQuery.Where(x => x.CihazStok != null && x.CihazStok.Tedarikci == seciliTedarikci);
        }

        if (!string.IsNullOrWhiteSpace(aramaMetni))
        {
            // Wildcards on both sides give a substring match against either IMEI field.
            var aramaPattern = "%" + aramaMetni + "%";
            cihazSatisQuery = cihazSatisQuery.Where(x => x.CihazStok != null &&
                ((!string.IsNullOrWhiteSpace(x.CihazStok.IMEI1) && EF.Functions.Like(x.CihazStok.IMEI1!, aramaPattern)) ||
                 (!string.IsNullOrWhiteSpace(x.CihazStok.IMEI2) && EF.Functions.Like(x.CihazStok.IMEI2!, aramaPattern))));
        }

        var satislar = satisQuery.OrderByDescending(x => x.Tarih).ToList();

        var cihazSatislar = cihazSatisQuery.OrderByDescending(x => x.SatisTarihi).ToList();

        // Supplier options come from all non-cancelled device sales and ignore the current
        // filters, so the dropdown keeps every choice.
        var tedarikciSecenekleri = _context.CihazSatislari
            .AsNoTracking()
            .Include(x => x.CihazStok)
            .Where(x => !x.IptalMi)
            .Select(x => x.CihazStok != null ? x.CihazStok.Tedarikci : null)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!)
            .Distinct()
            .OrderBy(x => x)
            .ToList();

        var cihazFiltreliMi = cihazSatisTipi.HasValue || !string.IsNullOrWhiteSpace(seciliTedarikci) || !string.IsNullOrWhiteSpace(aramaMetni);

        // Type, supplier and IMEI filters have no meaning for product sales, so any of them hides
        // product sales entirely. Product sales also disappear when the source is "Cihaz",
        // compared case-insensitively.
        var urunSatisOnGoster = !string.Equals(kaynak, "Cihaz", StringComparison.OrdinalIgnoreCase) && !cihazFiltreliMi;
        var cihazSatisOnGoster = !string.Equals(kaynak, "Urun", StringComparison.OrdinalIgnoreCase);
        var karmaKayitlar = new List<SatisGecmisKayitViewModel>();
        if (urunSatisOnGoster)
        {
            // A product sale with no lines is labelled as a service collection instead of listing
            // products.
            karmaKayitlar.AddRange(satislar.Select(x => new SatisGecmisKayitViewModel
            {
                CihazSatisiMi = false,
                KayitId = x.Id,
                Tarih = x.Tarih,
                Kaynak = x.Kalemler.Count == 0 ? "Servis Tahsilatı" : "Ürün Satışı",
                UrunBilgisi = x.Kalemler.Count == 0
                    ? "Servis teslim tahsilatı"
                    : string.Join(", ", x.Kalemler.Select(k => $"{k.Urun.Ad} x {k.Adet}")),
                OdemeTipi = x.OdemeTipi,
                SatisFiyati = x.Toplam
            }));
        }

        if (cihazSatisOnGoster)
        {
            karmaKayitlar.AddRange(cihazSatislar.Select(x => new SatisGecmisKayitViewModel
            {
                CihazSatisiMi = true,
                KayitId = x.Id,
                CihazUrunId = x.CihazUrunId,
                Tarih = x.SatisTarihi,
                Kaynak = "Cihaz Satışı",
                UrunBilgisi = BuildCihazUrunBilgisi(x),
                CihazTipi = x.CihazSatisTipi.GetDisplayName(),
                Tedarikci = string.IsNullOrWhiteSpace(x.CihazStok?.Tedarikci) ? "-" : x.CihazStok!.Tedarikci,
                OdemeTipi = x.OdemeTipi,
                SatisFiyati = x.SatisFiyati,
                AlisFiyati = x.AlisFiyati,
                Kar = x.Kar
            }));
        }

        // Both kinds are merged newest first. Equal timestamps fall back to KayitId, and ids from
        // the two tables can coincide.
        karmaKayitlar = karmaKayitlar
            .OrderByDescending(x => x.Tarih)
            .ThenByDescending(x => x.KayitId)
            .ToList();

        var aciklama = "Tüm Satışlar";
        if (baslangic.HasValue || bitis.HasValue)
        {
            // A missing side of the range is shown as "...".
            aciklama = $"{(baslangic?.ToString("dd.MM.yyyy") ?? "...")} - {(bitis?.ToString("dd.MM.yyyy") ?? "...")}";
        }

        // KayitSayisi and ToplamCiro count and sum only the merged records that are shown.
        return View(new SatisGecmisViewModel
        {
            Satislar = satislar,
            Kayitlar = karmaKayitlar,
            Baslangic = baslangic?.Date,
            Bitis = bitis?.Date,
            SatisKaynagi = kaynak,
            CihazSatisTipi = cihazSatisTipi,
            Tedarikci = seciliTedarikci,
            ImeiArama = aramaMetni,
            TedarikciSecenekleri = tedarikciSecenekleri,
            KayitSayisi = karmaKayitlar.Count,
            ToplamCiro = karmaKayitlar.Sum(x => x.SatisFiyati),
            SeciliDonemBaslik = aciklama
        });
    }

    /// <summary>
    /// Joins the available parts with " | ": the product name, then brand and model, then IMEI1. A
    /// sale with only a name and a brand gives "Name | Brand". When none are present it falls back
    /// to the sale id.
    /// </summary>
    private static string BuildCihazUrunBilgisi(CihazSatis satis)
    {
        var parcalar = new List<string>();

        if (!string.IsNullOrWhiteSpace(satis.CihazUrun?.UrunAdi))
        {
            parcalar.Add(satis.CihazUrun.UrunAdi);
        }

        if (!string.IsNullOrWhiteSpace(satis.CihazUrun?.Marka) || !string.IsNullOrWhiteSpace(satis.CihazUrun?.Model))
        {
            parcalar.Add($"{satis.CihazUrun?.Marka} {satis.CihazUrun?.Model}".Trim());
        }

        if (!string.IsNullOrWhiteSpace(satis.CihazStok?.IMEI1))
        {
            parcalar.Add($"IMEI1: {satis.CihazStok.IMEI1}");
        }

        return parcalar.Count == 0
            ? $"Cihaz Satışı #{satis.Id}"
            : string.Join(" | ", parcalar);
    }

    /// <summary>
    /// Returns false only when the sale does not exist. An already-cancelled sale returns true
    /// without touching stock, so repeated calls never return the stock twice.
    /// </summary>
    [HttpPost]
    public IActionResult Iptal(int id)
    {
        var satis = _context.Satislar
            .Include(x => x.Kalemler)
            .FirstOrDefault(x => x.Id == id);

        if (satis == null)
        {
            return Json(false);
        }

        if (satis.IptalMi)
        {
            return Json(true);
        }

        using var transaction = _context.Database.BeginTransaction();

        foreach (var kalem in satis.Kalemler)
        {
            // Each line looks up its product separately. A line whose product row is gone is
            // skipped, and its quantity is not returned to stock.
            var urun = _context.Urunler.FirstOrDefault(x => x.Id == kalem.UrunId);
            if (urun != null)
            {
                urun.Stok += kalem.Adet;
            }
        }

        // The sale is marked cancelled rather than deleted, which is why Liste filters on IptalMi.
        satis.IptalMi = true;
        satis.IptalTarihi = DateTime.Now;
        satis.IptalAciklama = "Satis iptali.";

        _context.SaveChanges();
        transaction.Commit();

        return Json(true);
    }
}
