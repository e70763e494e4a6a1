/*
 * MVC pages for device products, each with a stock of single units identified by IMEI, and for
 * selling and cancelling device sales. Product creation, stock additions and sales are handed to
 * RetailOperationFacade. Every POST here catches InvalidOperationException from it and turns it
 * into a model error or a TempData message instead of an error page. Editing, listing, the detail
 * page and sale cancellation work directly on AppDbContext. Create and the sale POST re-render
 * their form on error, while StokEkle and SatisIptal always redirect back to Detay, carrying the
 * outcome in TempData.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Data;
using PerakendeSatis.Filters;
using PerakendeSatis.Models;
using PerakendeSatis.Services;
using PerakendeSatis.ViewModels;

namespace PerakendeSatis.Controllers;

/// <summary>
/// Device products with IMEI stock and device sales. Adding products and stock and selling go through
/// RetailOperationFacade, the rules api/mobile and api/remote use; edit, list and sale cancel live here.
/// </summary>
public class CihazUrunController : Controller
{
    /// <summary>
    /// Fixed choices for the sale form's payment-type list; the chosen text is passed on as is in
    /// the sale request.
    /// </summary>
    private static readonly string[] OdemeTipleri = { "Nakit", "Kart", "Havale", "Cari" };

    private readonly AppDbContext _context;
    private readonly RetailOperationFacade _operations;

    public CihazUrunController(AppDbContext context, RetailOperationFacade operations)
    {
        _context = context;
        _operations = operations;
    }

    /// <summary>
    /// All filters are optional and combine with AND. A blank Durum or StokGorunumu falls back to
    /// Tumu, which adds no filter, and so does any value the branches below do not name.
    /// </summary>
    public async Task<IActionResult> Index(string? imeiArama, CihazKategori? kategori, CihazDurumu? cihazDurumu, string? durum, string? stokGorunumu)
    {
        var model = new CihazUrunListeViewModel
        {
            ImeiArama = string.IsNullOrWhiteSpace(imeiArama) ? null : imeiArama.Trim(),
            Kategori = kategori,
            CihazDurumu = cihazDurumu,
            Durum = string.IsNullOrWhiteSpace(durum) ? "Tumu" : durum,
            StokGorunumu = string.IsNullOrWhiteSpace(stokGorunumu) ? "Tumu" : stokGorunumu
        };

        // Stoklar is included so the list can show each product's units; AsNoTracking is used
        // because the page only reads.
        var query = _context.CihazUrunleri.AsNoTracking().Include(x => x.Stoklar).AsQueryable();

        if (model.ImeiArama != null)
        {
            // Substring match: a search for part of an IMEI finds every product with at least one
            // unit whose IMEI1 or IMEI2 contains that text.
            var pattern = "%" + model.ImeiArama + "%";
            query = query.Where(x => x.Stoklar.Any(s => EF.Functions.Like(s.IMEI1, pattern) || (s.IMEI2 != null && EF.Functions.Like(s.IMEI2, pattern))));
        }

        if (kategori.HasValue)
            query = query.Where(x => x.Kategori == kategori.Value);

        if (cihazDurumu.HasValue)
            query = query.Where(x => x.CihazDurumu == cihazDurumu.Value);

        // Durum filters on the product card's AktifMi flag, not on its units.
        if (model.Durum == "Aktif")
            query = query.Where(x => x.AktifMi);
        else if (model.Durum == "Pasif")
            query = query.Where(x => !x.AktifMi);

        // StoktaOlanlar keeps products with at least one unit in CihazStokDurumu.Stokta;
        // StoktaOlmayanlar keeps the rest, including products with no units at all.
        if (model.StokGorunumu == "StoktaOlanlar")
            query = query.Where(x => x.Stoklar.Any(s => s.StokDurumu == CihazStokDurumu.Stokta));
        else if (model.StokGorunumu == "StoktaOlmayanlar")
            query = query.Where(x => !x.Stoklar.Any(s => s.StokDurumu == CihazStokDurumu.Stokta));

        model.Urunler = await query.OrderByDescending(x => x.OlusturmaTarihi).ToListAsync();
        return View(model);
    }

    public IActionResult Create()
    {
        // The stock sub-form travels in ViewBag and comes back with the Stok prefix in the POST;
        // new units start as CihazSatisTipi.Sifir.
        ViewBag.Stok = new CihazStokFormViewModel { CihazSatisTipi = CihazSatisTipi.Sifir };
        return View(new CihazUrunFormViewModel());
    }

    [HttpPost]
    [ValidateAntiForgeryTokenUnlessClientTerminal]
    public async Task<IActionResult> Create(CihazUrunFormViewModel urunForm, [Bind(Prefix = "Stok")] CihazStokFormViewModel stok, CancellationToken cancellationToken)
    {
        try
        {
            // Both forms are mapped into the request type the facade takes for a new product with
            // its first unit; an unselected sale type is sent as Belirsiz.
            var id = await _operations.SaveDeviceProductAsync(new RemoteDeviceProductCreateRequest
            {
                UrunAdi = urunForm.UrunAdi,
                Marka = urunForm.Marka,
                Model = urunForm.Model,
                Kategori = urunForm.Kategori,
                CihazDurumu = urunForm.CihazDurumu,
                SatisFiyati = urunForm.SatisFiyati,
                IMEI1 = stok.IMEI1,
                IMEI2 = stok.IMEI2,
                SeriNo = stok.SeriNo,
                Barkod = stok.Barkod,
                AlisFiyati = stok.AlisFiyati,
                Tedarikci = stok.Tedarikci,
                CihazSatisTipi = stok.CihazSatisTipi ?? CihazSatisTipi.Belirsiz,
                RafKodu = stok.RafKodu,
                Not = stok.Not
            }, cancellationToken);

            // The shared rule keeps the stock note as the product note; the web form has its own fields for these.
            var urun = await _context.CihazUrunleri.FirstAsync(x => x.Id == id, cancellationToken);
            urun.Aciklama = urunForm.Aciklama?.Trim() ?? string.Empty;
            urun.AktifMi = urunForm.AktifMi;
            SetKimdenAlindi(urun, urunForm);
            // This second save runs after the facade has already stored the card and the unit; it
            // changes only Aciklama, AktifMi and the KimdenAlindi fields.
            await _context.SaveChangesAsync(cancellationToken);

            TempData["StatusMessage"] = "Cihaz urunu ve ilk stok kaydi eklendi.";
            return RedirectToAction(nameof(Detay), new { id });
        }
        catch (InvalidOperationException ex)
        {
            ModelState.AddModelError(string.Empty, ex.Message);
            ViewBag.Stok = stok;
            return View(urunForm);
        }
    }

    public async Task<IActionResult> Edit(int id)
    {
        // Only card fields go into the form; units are managed on Detay.
        var urun = await _context.CihazUrunleri.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (urun == null) return NotFound();

        return View(new CihazUrunFormViewModel
        {
            UrunAdi = urun.UrunAdi,
            Marka = urun.Marka,
            Model = urun.Model,
            Kategori = urun.Kategori,
            CihazDurumu = urun.CihazDurumu,
            SatisFiyati = urun.SatisFiyati,
            Aciklama = urun.Aciklama,
            AktifMi = urun.AktifMi,
            KimdenAlindiAdSoyad = urun.KimdenAlindiAdSoyad,
            KimdenAlindiTcNo = urun.KimdenAlindiTcNo,
            KimdenAlindiTelefonNo = urun.KimdenAlindiTelefonNo
        });
    }

    [HttpPost]
    [ValidateAntiForgeryTokenUnlessClientTerminal]
    public async Task<IActionResult> Edit(int id, CihazUrunFormViewModel urunForm)
    {
        // Loaded with tracking, so the assignments below are written by SaveChangesAsync.
        var urun = await _context.CihazUrunleri.FirstOrDefaultAsync(x => x.Id == id);
        if (urun == null) return NotFound();

        // Trimmed before the checks so that the duplicate test and the stored values use the same
        // text; a null becomes an empty string.
        urunForm.UrunAdi = (urunForm.UrunAdi ?? string.Empty).Trim();
        urunForm.Marka = (urunForm.Marka ?? string.Empty).Trim();
        urunForm.Model = (urunForm.Model ?? string.Empty).Trim();

        // The same product-card rules as a new device product (RetailOperationFacade.SaveDeviceProductAsync).
        string? hata = null;
        if (string.IsNullOrWhiteSpace(urunForm.UrunAdi))
            hata = "Cihaz urun adi zorunludur.";
        else if (urunForm.SatisFiyati < 0)
            hata = "Satis fiyati gecersiz.";
        else if (await _context.CihazUrunleri.AnyAsync(x => x.Id != id
                     && x.Kategori == urunForm.Kategori
                     && x.CihazDurumu == urunForm.CihazDurumu
                     && x.UrunAdi.ToLower() == urunForm.UrunAdi.ToLower()
                     && x.Marka.ToLower() == urunForm.Marka.ToLower()
                     && x.Model.ToLower() == urunForm.Model.ToLower()))
            hata = "Ayni cihaz urun karti zaten kayitli.";

        if (hata != null)
        {
            ModelState.AddModelError(string.Empty, hata);
            // Nothing is saved; the view gets back the trimmed values the user posted.
            return View(urunForm);
        }

        urun.UrunAdi = urunForm.UrunAdi;
        urun.Marka = urunForm.Marka;
        urun.Model = urunForm.Model;
        urun.Kategori = urunForm.Kategori;
        urun.CihazDurumu = urunForm.CihazDurumu;
        // Rounded to two decimals with midpoints going to the even digit, so 12.345 becomes 12.34
        // and 12.355 becomes 12.36.
        urun.SatisFiyati = decimal.Round(urunForm.SatisFiyati, 2);
        urun.Aciklama = urunForm.Aciklama?.Trim() ?? string.Empty;
        urun.AktifMi = urunForm.AktifMi;
        SetKimdenAlindi(urun, urunForm);
        await _context.SaveChangesAsync();

        TempData["StatusMessage"] = "Cihaz urunu guncellendi.";
        return RedirectToAction(nameof(Index));
    }

    public async Task<IActionResult> Detay(int id)
    {
        var urun = await _context.CihazUrunleri.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (urun == null) return NotFound();

        // All units of the product, newest entry first, whatever their state.
        var stoklar = await _context.CihazStoklari.AsNoTracking()
            .Where(x => x.CihazUrunId == id)
            .OrderByDescending(x => x.GirisTarihi)
            .ToListAsync();

        // Cancelled sales are loaded too, so SonSatislar lists them; only ToplamSatisAdedi below
        // leaves them out.
        var satislar = await _context.CihazSatislari.AsNoTracking()
            .Include(x => x.CihazStok)
            .Include(x => x.Cari)
            .Where(x => x.CihazUrunId == id)
            .OrderByDescending(x => x.SatisTarihi)
            .ToListAsync();

        // The counts come from the units just loaded. SatisaUygunStokAdedi is zero for a passive
        // card, so 3 units in Stokta on a card with AktifMi false show StoktaAdedi 3 but 0
        // available for sale.
        var stokta = stoklar.Count(x => x.StokDurumu == CihazStokDurumu.Stokta);
        return View(new CihazUrunDetayViewModel
        {
            Urun = urun,
            StokKayitlari = stoklar,
            YeniStok = new CihazStokFormViewModel { CihazUrunId = id, CihazSatisTipi = CihazSatisTipi.Sifir },
            StoktaAdedi = stokta,
            SatilanAdedi = stoklar.Count(x => x.StokDurumu == CihazStokDurumu.Satildi),
            ToplamStokKaydi = stoklar.Count,
            SatisaUygunStokAdedi = urun.AktifMi ? stokta : 0,
            ToplamSatisAdedi = satislar.Count(x => !x.IptalMi),
            SonSatislar = satislar
        });
    }

    [HttpPost]
    [ValidateAntiForgeryTokenUnlessClientTerminal]
    public async Task<IActionResult> StokEkle([Bind(Prefix = "YeniStok")] CihazStokFormViewModel stok, CancellationToken cancellationToken)
    {
        // Whatever the outcome, the user lands on Detay of the posted CihazUrunId; a rule
        // violation arrives as TempData["Hata"], and the entered unit data is not kept.
        try
        {
            await _operations.AddDeviceStockAsync(stok.CihazUrunId, new RemoteDeviceStockCreateRequest
            {
                IMEI1 = stok.IMEI1,
                IMEI2 = stok.IMEI2,
                SeriNo = stok.SeriNo,
                Barkod = stok.Barkod,
                AlisFiyati = stok.AlisFiyati,
                Tedarikci = stok.Tedarikci,
                CihazSatisTipi = stok.CihazSatisTipi ?? CihazSatisTipi.Belirsiz,
                RafKodu = stok.RafKodu,
                Not = stok.Not
            }, cancellationToken);
            TempData["StatusMessage"] = "Cihaz stogu eklendi.";
        }
        catch (InvalidOperationException ex)
        {
            TempData["Hata"] = ex.Message;
        }

        return RedirectToAction(nameof(Detay), new { id = stok.CihazUrunId });
    }

    public async Task<IActionResult> SatisYap(int id, int? stokId)
    {
        // A missing stokId is passed as 0 to the shared builder, which marks as selected only the
        // unit whose Id equals it.
        var model = await BuildSatisHazirlikAsync(id, new CihazSatisFormViewModel { CihazUrunId = id, CihazStokId = stokId ?? 0 });
        if (model == null) return NotFound();

        // The price field starts at the card's sale price; on a failed POST the posted price is
        // kept, because BuildSatisHazirlikAsync does not touch it.
        model.Form.SatisFiyati = model.Urun.SatisFiyati;
        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryTokenUnlessClientTerminal]
    public async Task<IActionResult> SatisYap(int id, [Bind(Prefix = "Form")] CihazSatisFormViewModel form, CancellationToken cancellationToken)
    {
        // A discount percentage lowers the entered price; the rest is the shared device-sale rule.
        var satisFiyati = form.IndirimOrani is > 0
            ? decimal.Round(form.SatisFiyati * (100 - form.IndirimOrani.Value) / 100, 2)
            : form.SatisFiyati;

        // The facade receives the discounted price. For example, 1000 at a rate of 15 gives 1000 ×
        // 85 / 100 = 850.00, while a null or zero rate leaves the entered price. On error, the
        // form is shown again with the entered price and rate.
        try
        {
            await _operations.SaveDeviceSaleAsync(new RemoteDeviceSaleRequest
            {
                CihazUrunId = id,
                CihazStokId = form.CihazStokId,
                CariId = form.CariId,
                SatisFiyati = satisFiyati,
                SatinAlanAdSoyad = form.SatinAlanAdSoyad,
                TelefonNumarasi = form.TelefonNumarasi,
                FaturaNumarasi = form.FaturaNumarasi,
                CihazSatisNumarasi = form.CihazSatisNumarasi,
                OdemeTipi = form.OdemeTipi,
                Not = form.Not
            }, cancellationToken);
        }
        catch (InvalidOperationException ex)
        {
            // The lists are rebuilt from the database, so the page shows the current units and
            // accounts next to the error.
            ModelState.AddModelError(string.Empty, ex.Message);
            var model = await BuildSatisHazirlikAsync(id, form);
            if (model == null) return NotFound();
            return View(model);
        }

        TempData["StatusMessage"] = "Cihaz satisi kaydedildi.";
        return RedirectToAction(nameof(Detay), new { id });
    }

    /// <summary>
    /// Cancels a device sale (migration CihazSatisIptalVeTekrarSatis): the sale row stays, marked cancelled, and the
    /// unit returns to stock so it can be sold again. A movement the sale booked on a current account is cancelled too.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryTokenUnlessClientTerminal]
    public async Task<IActionResult> SatisIptal(int id, string? iptalAciklama)
    {
        // The unit and the product are loaded with the sale, so the unit's state can change in the
        // same save.
        var satis = await _context.CihazSatislari
            .Include(x => x.CihazStok)
            .Include(x => x.CihazUrun)
            .FirstOrDefaultAsync(x => x.Id == id);
        if (satis == null) return NotFound();

        // A second cancel changes nothing and only reports that the sale is already cancelled.
        if (satis.IptalMi)
        {
            TempData["Hata"] = "Bu cihaz satisi zaten iptal edilmis.";
            return RedirectToAction(nameof(Detay), new { id = satis.CihazUrunId });
        }

        // Sale, unit and account-movement changes share one transaction; if SaveChangesAsync
        // throws, the transaction is disposed without a commit and nothing is kept.
        await using var transaction = await _context.Database.BeginTransactionAsync();

        // One timestamp is used for the sale and every movement it cancels, so they all show the
        // same cancel time.
        var now = DateTime.Now;
        satis.IptalMi = true;
        satis.IptalTarihi = now;
        satis.IptalAciklama = string.IsNullOrWhiteSpace(iptalAciklama) ? "Cihaz satis iptali." : iptalAciklama.Trim();

        // The unit returns to Stokta without a sale date, and BuildSatisHazirlikAsync offers only
        // Stokta units, so the unit can be picked for a new sale again.
        if (satis.CihazStok != null)
        {
            satis.CihazStok.StokDurumu = CihazStokDurumu.Stokta;
            satis.CihazStok.SatisTarihi = null;
        }

        if (satis.CariId.HasValue)
        {
            // Movements are matched by account, by a Tarih equal to the sale's SatisTarihi and by
            // the two device-sale types. Every uncancelled row that matches all three is
            // cancelled, for example both the debt row and the delivery row of that sale.
            var hareketler = await _context.CariHareketler
                .Where(x => x.CariId == satis.CariId.Value && !x.IptalMi && x.Tarih == satis.SatisTarihi
                            && (x.IslemTuru == CariIslemTuru.CihazSatisBorc || x.IslemTuru == CariIslemTuru.CihazSatisUrunTeslim))
                .ToListAsync();
            foreach (var hareket in hareketler)
            {
                hareket.IptalMi = true;
                hareket.IptalTarihi = now;
                // Each movement gets the same cancel note as the sale.
                hareket.IptalAciklama = satis.IptalAciklama;
            }
        }

        // One save writes the sale, the unit and the movements; the commit runs only after that
        // save succeeded.
        await _context.SaveChangesAsync();
        await transaction.CommitAsync();

        TempData["StatusMessage"] = "Cihaz satisi iptal edildi; cihaz tekrar stokta.";
        return RedirectToAction(nameof(Detay), new { id = satis.CihazUrunId });
    }

    /// <summary>
    /// Shared by the GET and the failed POST of SatisYap. It returns null when the product does not
    /// exist, and both callers turn that into NotFound.
    /// </summary>
    private async Task<CihazSatisHazirlikViewModel?> BuildSatisHazirlikAsync(int id, CihazSatisFormViewModel form)
    {
        var urun = await _context.CihazUrunleri.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (urun == null) return null;

        // Only units still in Stokta can be offered, oldest entry first.
        var stoklar = await _context.CihazStoklari.AsNoTracking()
            .Where(x => x.CihazUrunId == id && x.StokDurumu == CihazStokDurumu.Stokta)
            .OrderBy(x => x.GirisTarihi)
            .ToListAsync();

        // Only active accounts are listed, ordered by name.
        var cariler = await _context.Cariler.AsNoTracking().Where(x => x.AktifMi).OrderBy(x => x.AdSoyad).ToListAsync();

        // The form's product id is set to the route id, so the form always refers to the product
        // whose page is shown.
        form.CihazUrunId = id;
        // SatisaUygunMu needs an active card and at least one unit in Stokta. A unit's label shows
        // IMEI1, then IMEI2 only when present, then purchase price and supplier. Options equal to
        // the form's current values are preselected, so a failed POST keeps the user's choices.
        return new CihazSatisHazirlikViewModel
        {
            Urun = urun,
            StoktaAdedi = stoklar.Count,
            SatisaUygunMu = urun.AktifMi && stoklar.Count > 0,
            Form = form,
            StokSecenekleri = stoklar.Select(x => new SelectListItem(
                $"IMEI1: {x.IMEI1}" + (string.IsNullOrWhiteSpace(x.IMEI2) ? "" : $" / IMEI2: {x.IMEI2}") + $" ({x.AlisFiyati:N2} TL, {x.Tedarikci})",
                x.Id.ToString(), x.Id == form.CihazStokId)).ToList(),
            CariSecenekleri = cariler.Select(x => new SelectListItem(x.AdSoyad, x.Id.ToString(), x.Id == form.CariId)).ToList(),
            CariBilgileri = cariler.Select(x => new CihazCariBilgiViewModel { Id = x.Id, AdSoyad = x.AdSoyad, Telefon = x.Telefon }).ToList(),
            OdemeTipiSecenekleri = OdemeTipleri.Select(x => new SelectListItem(x, x, x == form.OdemeTipi)).ToList()
        };
    }

    /// <summary>
    /// Used by both Create and Edit: blank or whitespace-only entries are stored as null, and all
    /// others are trimmed.
    /// </summary>
    private static void SetKimdenAlindi(CihazUrun urun, CihazUrunFormViewModel model)
    {
        urun.KimdenAlindiAdSoyad = string.IsNullOrWhiteSpace(model.KimdenAlindiAdSoyad) ? null : model.KimdenAlindiAdSoyad.Trim();
        urun.KimdenAlindiTcNo = string.IsNullOrWhiteSpace(model.KimdenAlindiTcNo) ? null : model.KimdenAlindiTcNo.Trim();
        urun.KimdenAlindiTelefonNo = string.IsNullOrWhiteSpace(model.KimdenAlindiTelefonNo) ? null : model.KimdenAlindiTelefonNo.Trim();
    }
}
