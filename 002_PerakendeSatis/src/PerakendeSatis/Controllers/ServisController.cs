/*
 * Runs the repair-service workflow over HTTP: listing and searching service records, creating and
 * editing them, moving them through statuses up to delivery, keeping their priced operations, and
 * storing intake and finish photos. Once ServisDurumHelper.IsCompletedStatus is true for a
 * record's status, edits, operations and photo changes need a temporary grant from
 * ServisGeciciYetkiService, which YetkiliAc gives after the lock password stored in the settings
 * row is verified. Edits made after delivery are logged field by field. Any price change is
 * written as a ServisFinansHareket and, when the delivery went to a Cari, also as a CariHareket
 * under the same SRV document number. Delivery itself posts either a Satis or a CariHareket, and
 * Detay later reads those rows to work out a payment type that was never stored.
 */
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Data;
using PerakendeSatis.Filters;
using PerakendeSatis.Models;
using PerakendeSatis.Services;
using PerakendeSatis.ViewModels;
using Perakende.Camera;

namespace PerakendeSatis.Controllers
{
    public class ServisController : Controller
    {
        /// <summary>
        /// Per-request database context. Every action reads and writes through it, and nothing is
        /// persisted until SaveChanges runs.
        /// </summary>
        private readonly AppDbContext _context;
        /// <summary>
        /// Checks the typed lock password against the stored hash in YetkiliAc.
        /// </summary>
        private readonly ServisKilitGuvenlikService _servisKilitGuvenlikService;
        /// <summary>
        /// Holds per-service temporary access. Grant is called after a correct lock password,
        /// HasAccess gates completed records, and Clear ends access after a post-delivery edit or
        /// operation.
        /// </summary>
        private readonly ServisGeciciYetkiService _servisGeciciYetkiService;

        /// <summary>
        /// IslemTipi value written on every field-change log created while editing a completed
        /// record.
        /// </summary>
        private const string TeslimSonrasiDuzenlemeIslemTipi = "TeslimSonrasiDuzenleme";
        private const string TeslimSonrasiDuzenlemeAciklamasi = "Yetkili servis kilidi acilarak duzenlendi.";
        /// <summary>
        /// HareketTipi values for a positive or negative post-delivery price difference.
        /// AddTeslimSonrasiCariFarkiIfNeeded compares against the increase value ordinally, so this
        /// exact string decides whether the Cari is debited or credited.
        /// </summary>
        private const string TeslimSonrasiUcretArtisiTipi = "TeslimSonrasiUcretArtisi";
        private const string TeslimSonrasiUcretAzalisiTipi = "TeslimSonrasiUcretAzalisi";
        private const string TeslimSonrasiUcretFarkiAciklamasi = "Teslim sonrasi yetkili duzenleme ile ucret farki islendi.";

        public ServisController(
            AppDbContext context,
            ServisKilitGuvenlikService servisKilitGuvenlikService,
            ServisGeciciYetkiService servisGeciciYetkiService)
        {
            _context = context;
            _servisKilitGuvenlikService = servisKilitGuvenlikService;
            _servisGeciciYetkiService = servisGeciciYetkiService;
        }

        /// <summary>
        /// Lists services newest first by GirisTarihi, optionally filtered by q. openIslemId is
        /// passed through so the view can open that record's operations panel after a redirect.
        /// </summary>
        public IActionResult Index(int? openIslemId = null, string q = null)
        {
            var query = _context.Servisler.AsQueryable();
            // Trims the search text, so " 555 " matches like "555". Null or blank gives an empty
            // string, which skips the filter and is echoed back to the view.
            var search = string.IsNullOrWhiteSpace(q) ? string.Empty : q.Trim();
            if (!string.IsNullOrWhiteSpace(search))
            {
                // A record matches if any of the six text columns contains the search text. Null
                // columns are coalesced to empty so a missing value simply never matches.
                query = query.Where(x =>
                    (x.MusteriAd ?? string.Empty).Contains(search) ||
                    (x.Telefon ?? string.Empty).Contains(search) ||
                    (x.Cihaz ?? string.Empty).Contains(search) ||
                    (x.Marka ?? string.Empty).Contains(search) ||
                    (x.Model ?? string.Empty).Contains(search) ||
                    (x.IMEI ?? string.Empty).Contains(search));
            }

            // Projects into new Servis objects rather than loading tracked entities, filling nulls
            // with empty strings. When Cihaz is null it falls back to "Marka Model", so Marka
            // "Acme" with a null Model gives "Acme" after Trim. Only Id, AdSoyad and Telefon of
            // the linked Cari are carried over.
            var servisler = query.OrderByDescending(x => x.GirisTarihi)
                .Select(x => new Servis
                {
                    Id = x.Id,
                    MusteriAd = x.MusteriAd ?? string.Empty,
                    Telefon = x.Telefon ?? string.Empty,
                    Cihaz = (x.Cihaz ?? ((x.Marka ?? string.Empty) + " " + (x.Model ?? string.Empty))).Trim(),
                    Marka = x.Marka ?? string.Empty,
                    Model = x.Model ?? string.Empty,
                    IMEI = x.IMEI ?? string.Empty,
                    Ariza = x.Ariza ?? string.Empty,
                    Durum = ServisDurumHelper.NormalizeStatus(x.Durum),
                    Ucret = x.Ucret,
                    GirisTarihi = x.GirisTarihi,
                    TeslimTarihi = x.TeslimTarihi,
                    TeslimTipi = x.TeslimTipi,
                    TeslimAlanAdSoyad = x.TeslimAlanAdSoyad,
                    TeslimOdemeTipi = x.TeslimOdemeTipi,
                    CariId = x.CariId,
                    Cari = x.Cari == null
                        ? null
                        : new Cari
                        {
                            Id = x.Cari.Id,
                            AdSoyad = x.Cari.AdSoyad,
                            Telefon = x.Cari.Telefon
                        },
                    TeslimSonrasiIslemAcik = x.TeslimSonrasiIslemAcik,
                    ToplamUcret = x.ToplamUcret,
                    CihazSifre = x.CihazSifre
                }).ToList();
            ViewBag.OpenIslemId = openIslemId;
            ViewBag.ServisSearch = search;
            return View(servisler);
        }

        /// <summary>
        /// Shows the empty create form. Only the Cari drop-down needs to be loaded.
        /// </summary>
        public IActionResult Create()
        {
            LoadCariSelectList();
            return View();
        }

        /// <summary>
        /// Loads the edit form. A completed record without an active grant is sent to YetkiliAc to
        /// enter the lock password.
        /// </summary>
        public IActionResult Edit(int id)
        {
            var servis = _context.Servisler.FirstOrDefault(x => x.Id == id);

            if (servis == null) return RedirectToAction("Index");
            if (!CanAccessEdit(servis))
            {
                TempData["error"] = "Bu kayit icin yetkiniz yok.";
                return RedirectToAction(nameof(YetkiliAc), new { id });
            }
            // Puts the stored device password into CihazYaziSifre as well, so the view has it in
            // the second password field too. The POST takes whichever of the two fields is filled.
            servis.CihazYaziSifre = servis.CihazSifre;
            LoadCariSelectList(servis.CariId);
            return View(servis);
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public IActionResult Edit(Servis servis)
        {
            // 🔥 1. DB'den GERÇEK kaydı çek
            var mevcutServis = _context.Servisler.FirstOrDefault(x => x.Id == servis.Id);

            if (mevcutServis == null)
                return RedirectToAction("Index");

            var mevcutDurum = mevcutServis.Durum;

            // The access check uses the stored record, not the posted one, so a form cannot claim
            // a different status to get round the grant.
            if (!CanAccessEdit(mevcutServis))
            {
                TempData["error"] = "Bu kayit icin yetkiniz yok.";
                return RedirectToAction(nameof(YetkiliAc), new { id = servis.Id });
            }

            servis.MusteriAd = string.IsNullOrWhiteSpace(servis.MusteriAd) ? string.Empty : servis.MusteriAd.Trim();
            servis.Telefon = string.IsNullOrWhiteSpace(servis.Telefon) ? string.Empty : servis.Telefon.Trim();
            servis.Marka = string.IsNullOrWhiteSpace(servis.Marka) ? string.Empty : servis.Marka.Trim();
            servis.Model = string.IsNullOrWhiteSpace(servis.Model) ? string.Empty : servis.Model.Trim();
            servis.IMEI = string.IsNullOrWhiteSpace(servis.IMEI) ? string.Empty : servis.IMEI.Trim();
            servis.Ariza = string.IsNullOrWhiteSpace(servis.Ariza) ? string.Empty : servis.Ariza.Trim();
            // Blank passwords become null instead of empty, so the fallback below can tell "not
            // entered" apart from a value.
            servis.CihazSifre = string.IsNullOrWhiteSpace(servis.CihazSifre) ? null : servis.CihazSifre.Trim();
            servis.CihazYaziSifre = string.IsNullOrWhiteSpace(servis.CihazYaziSifre) ? null : servis.CihazYaziSifre.Trim();
            servis.CariId = NormalizeCariId(servis.CariId);

            // Cihaz gibi türetilmiş alanları da sunucu tarafında oluştur
            servis.Cihaz = (servis.Marka + " " + servis.Model).Trim();

            // These fields are built on the server or are not posted, so their binding errors are
            // dropped before validation is judged.
            ModelState.Remove(nameof(Servis.Cihaz));
            ModelState.Remove(nameof(Servis.Durum));
            ModelState.Remove(nameof(Servis.Islemler));
            ModelState.Remove(nameof(Servis.Cari));
            // Adds a model error if the chosen Cari does not exist or is inactive. When a valid
            // Cari is chosen, blank name and phone are filled from it and are no longer required.
            var selectedCari = ValidateServiceCari(servis.CariId);
            FillServiceCustomerFromCari(servis, selectedCari);
            if (selectedCari != null)
            {
                ModelState.Remove(nameof(Servis.MusteriAd));
                ModelState.Remove(nameof(Servis.Telefon));
            }

            // On a completed record the Cari link is frozen to its stored value, whatever the form
            // sent. Validation and name fill-in above still use the posted id.
            if (ServisDurumHelper.IsCompletedStatus(mevcutDurum))
            {
                servis.CariId = mevcutServis.CariId;
            }
            
            // IMEI must be exactly 15 ASCII-range digits per char.IsDigit. "35 1234..." with a
            // space or a 14-digit value is rejected.
            if (string.IsNullOrWhiteSpace(servis.IMEI) || servis.IMEI.Length != 15 || !servis.IMEI.All(char.IsDigit))
            {
                ModelState.AddModelError(nameof(servis.IMEI), "IMEI alani sadece 15 haneli sayi olmalidir.");
            }

            // A password consisting only of "." in either field is rejected.
            if (string.Equals(servis.CihazSifre, ".", StringComparison.Ordinal) ||
                string.Equals(servis.CihazYaziSifre, ".", StringComparison.Ordinal))
            {
                ModelState.AddModelError(nameof(Servis.CihazSifre), "Cihaz sifresi sadece nokta olamaz.");
            }

            // The first password field wins. The second is used only when the first is null. For
            // example, "" with "1234" stores "1234".
            servis.CihazSifre = !string.IsNullOrWhiteSpace(servis.CihazSifre)
                ? servis.CihazSifre
                : servis.CihazYaziSifre;

            // On failure, the fields the form does not post are copied back from the stored record
            // so the re-rendered view shows correct status, dates and total.
            if (!ModelState.IsValid)
            {
                servis.Durum = mevcutDurum;
                servis.GirisTarihi = mevcutServis.GirisTarihi;
                servis.TeslimTarihi = mevcutServis.TeslimTarihi;
                servis.ToplamUcret = mevcutServis.ToplamUcret;
                LoadCariSelectList(servis.CariId);
                return View(servis);
            }

            // Change logs and the price-difference movement are built only for completed records.
            // They must be built before the stored entity is overwritten below, because both
            // compare old against new values.
            var degisiklikLoglari = ServisDurumHelper.IsCompletedStatus(mevcutDurum)
                ? BuildTeslimSonrasiDegisiklikLoglari(mevcutServis, servis)
                : new List<ServisDegisiklikLog>();
            var finansHareketi = ServisDurumHelper.IsCompletedStatus(mevcutDurum)
                ? BuildTeslimSonrasiFinansHareketi(mevcutServis, servis)
                : null;

            // Only the editable fields are copied onto the tracked entity. Status, dates,
            // ToplamUcret and TeslimSonrasiIslemAcik keep their stored values.
            mevcutServis.MusteriAd = servis.MusteriAd;
            mevcutServis.Telefon = servis.Telefon;
            mevcutServis.Marka = servis.Marka;
            mevcutServis.Model = servis.Model;
            mevcutServis.IMEI = servis.IMEI ?? string.Empty;
            mevcutServis.Ariza = servis.Ariza;
            mevcutServis.Cihaz = servis.Cihaz;
            mevcutServis.CihazSifre = servis.CihazSifre;
            mevcutServis.CariId = servis.CariId;
            // A null posted Ucret is stored as 0.
            mevcutServis.Ucret = servis.Ucret ?? 0;

            if (degisiklikLoglari.Count > 0)
            {
                _context.ServisDegisiklikLoglari.AddRange(degisiklikLoglari);
            }

            // The Cari mirror is added only when a ServisFinansHareket exists, that is, only when
            // the rounded price difference is non-zero.
            if (finansHareketi != null)
            {
                _context.ServisFinansHareketleri.Add(finansHareketi);
                AddTeslimSonrasiCariFarkiIfNeeded(mevcutServis, finansHareketi);
            }

            // Logs, movement and field changes are saved in one SaveChanges call. After that, the
            // temporary grant for a completed record is cleared, so each unlock allows a single
            // saved edit.
            _context.SaveChanges();
            if (ServisDurumHelper.IsCompletedStatus(mevcutDurum))
            {
                _servisGeciciYetkiService.Clear(mevcutServis.Id);
            }

            TempData["ok"] = "Servis kaydi guncellendi.";
            return RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        [RequestSizeLimit(16_777_216)]
        [RequestFormLimits(ValueLengthLimit = 2_097_152)]
        public async Task<IActionResult> Create(Servis servis, List<string> kabulFotograflari, CancellationToken cancellationToken, string? fotoTaslakId = null)
        {
            var backgroundPhotos = Guid.TryParseExact(fotoTaslakId, "N", out _);
            if (backgroundPhotos)
            {
                // If this draft id was already saved by the same actor, the existing service id is
                // returned instead of creating a second record, so a retried upload does not
                // duplicate the service.
                var draft = await _context.ServisFotoKayitOnaylari.AsNoTracking().FirstOrDefaultAsync(x => x.Id == fotoTaslakId && x.Ekleyen == GetPhotoActor(), cancellationToken);
                if (draft != null) return Json(new { id = draft.ServisId });
            }
            var images = new List<byte[]>();
            try
            {
                // More than MaxImagesPerStage images, or any image DecodeImage rejects with
                // InvalidOperationException, becomes a form-level model error instead of an
                // exception.
                if (kabulFotograflari?.Count > ServisFotografService.MaxImagesPerStage) throw new InvalidOperationException("En fazla 8 kabul fotografi eklenebilir.");
                foreach (var image in kabulFotograflari ?? new List<string>()) images.Add(ServisFotografService.DecodeImage(image));
            }
            catch (InvalidOperationException ex) { ModelState.AddModelError(string.Empty, ex.Message); }
            // The posted images are handed back to the view only when every one decoded. A partial
            // failure leaves them out of the re-rendered form.
            if (images.Count == kabulFotograflari?.Count) ViewData["KabulFotograflari"] = kabulFotograflari;

            servis.MusteriAd = string.IsNullOrWhiteSpace(servis.MusteriAd) ? string.Empty : servis.MusteriAd.Trim();
            servis.Telefon = string.IsNullOrWhiteSpace(servis.Telefon) ? string.Empty : servis.Telefon.Trim();
            servis.Marka = string.IsNullOrWhiteSpace(servis.Marka) ? string.Empty : servis.Marka.Trim();
            servis.Model = string.IsNullOrWhiteSpace(servis.Model) ? string.Empty : servis.Model.Trim();
            servis.IMEI = string.IsNullOrWhiteSpace(servis.IMEI) ? string.Empty : servis.IMEI.Trim();
            servis.Ariza = string.IsNullOrWhiteSpace(servis.Ariza) ? string.Empty : servis.Ariza.Trim();
            servis.CihazSifre = string.IsNullOrWhiteSpace(servis.CihazSifre) ? null : servis.CihazSifre.Trim();
            servis.CihazYaziSifre = string.IsNullOrWhiteSpace(servis.CihazYaziSifre) ? null : servis.CihazYaziSifre.Trim();
            servis.CariId = NormalizeCariId(servis.CariId);

            // Cihaz gibi türetilmiş alanları da sunucu tarafında oluştur
            servis.Cihaz = (servis.Marka + " " + servis.Model).Trim();
            // Status is normalized, and post-delivery editing starts closed on a new record.
            servis.Durum = ServisDurumHelper.NormalizeStatus(servis.Durum);
            servis.TeslimSonrasiIslemAcik = false;
            servis.Islemler ??= new List<ServisIslem>();

            ModelState.Remove(nameof(Servis.Cihaz));
            ModelState.Remove(nameof(Servis.Durum));
            ModelState.Remove(nameof(Servis.Islemler));
            ModelState.Remove(nameof(Servis.Cari));
            var selectedCari = ValidateServiceCari(servis.CariId);
            FillServiceCustomerFromCari(servis, selectedCari);
            if (selectedCari != null)
            {
                ModelState.Remove(nameof(Servis.MusteriAd));
                ModelState.Remove(nameof(Servis.Telefon));
            }

            if (string.IsNullOrWhiteSpace(servis.IMEI) || servis.IMEI.Length != 15 || !servis.IMEI.All(char.IsDigit))
            {
                ModelState.AddModelError(nameof(servis.IMEI), "IMEI alani sadece 15 haneli sayi olmalidir.");
            }

            if (string.Equals(servis.CihazSifre, ".", StringComparison.Ordinal) ||
                string.Equals(servis.CihazYaziSifre, ".", StringComparison.Ordinal))
            {
                ModelState.AddModelError(nameof(Servis.CihazSifre), "Cihaz sifresi sadece nokta olamaz.");
            }

            servis.CihazSifre = !string.IsNullOrWhiteSpace(servis.CihazSifre)
                ? servis.CihazSifre
                : servis.CihazYaziSifre;

            // A missing price is stored as 0.
            if (servis.Ucret == null)
                servis.Ucret = 0;

            if (!ModelState.IsValid)
            {
                // Background submissions get a 400 with a map from field key to error messages,
                // because the caller is not rendering the form.
                if (backgroundPhotos)
                {
                    return BadRequest(new
                    {
                        message = "Servis bilgilerini kontrol edin.",
                        errors = ModelState.Where(x => x.Value?.Errors.Count > 0).ToDictionary(x => x.Key, x => x.Value!.Errors.Select(e => e.ErrorMessage).ToArray())
                    });
                }
                LoadCariSelectList(servis.CariId);
                return View(servis);
            }

            // Entry time is set on the server from local time.
            servis.GirisTarihi = DateTime.Now;
            servis.Cihaz = (servis.Marka + " " + servis.Model).Trim();

            // If normalization left no status, the record starts as "Beklemede".
            if (string.IsNullOrEmpty(servis.Durum))
                servis.Durum = "Beklemede";

            _context.Servisler.Add(servis);

            // The service row, the draft confirmation and the photos share one transaction. If any
            // step throws before CommitAsync, disposing the transaction without commit leaves none
            // of them stored.
            await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);
            // Saved first so servis.Id is assigned before the draft record and the photos refer to
            // it.
            await _context.SaveChangesAsync(cancellationToken);
            if (backgroundPhotos)
            {
                // Records that this draft id belongs to this actor and service. The early check at
                // the top of this action and FotografKayitOnayi read this row.
                _context.ServisFotoKayitOnaylari.Add(new ServisFotoKayitOnayi { Id = fotoTaslakId!, ServisId = servis.Id, Ekleyen = GetPhotoActor() });
                await _context.SaveChangesAsync(cancellationToken);
            }
            await HttpContext.RequestServices.GetRequiredService<ServisFotografService>().AddAsync(servis.Id, "Kabul", images, GetPhotoActor(), cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            if (backgroundPhotos) return Json(new { id = servis.Id });
            return RedirectToAction("Index");
        }

        /// <summary>
        /// Loads a record with its operations for the receipt view. Operations are read in database
        /// order.
        /// </summary>
        public IActionResult Fis(int id)
        {
            var servis = _context.Servisler.FirstOrDefault(x => x.Id == id);
            if (servis == null) return RedirectToAction("Index");
            servis.Islemler = _context.ServisIslemleri.Where(x => x.ServisId == id).ToList();
            return View(servis);
        }

        /// <summary>
        /// Shows a record with its photos and operations. For a completed record with no stored
        /// payment type, it tries to work the payment type out from the rows delivery would have
        /// created.
        /// </summary>
        public IActionResult Detay(int id)
        {
            var servis = _context.Servisler.FirstOrDefault(x => x.Id == id);
            if (servis == null) return RedirectToAction("Index");

            ViewBag.Fotograflar = _context.ServisFotograflari.AsNoTracking()
                .Where(x => x.ServisId == id).OrderBy(x => x.Tarih).ToList();

            if (ServisDurumHelper.IsCompletedStatus(servis.Durum) && string.IsNullOrWhiteSpace(servis.TeslimOdemeTipi))
            {
                // A non-cancelled ServisBorc movement with this record's document number means the
                // delivery was charged to a Cari.
                var evrakNo = BuildServisEvrakNo(servis.Id);
                var cariOdemeKaydiVar = _context.CariHareketler.Any(x =>
                    x.EvrakNo == evrakNo &&
                    x.IslemTuru == CariIslemTuru.ServisBorc &&
                    !x.IptalMi);
                if (cariOdemeKaydiVar)
                {
                    servis.TeslimOdemeTipi = "Cari";
                }
                else if (servis.TeslimTarihi.HasValue && servis.ToplamUcret > 0)
                {
                    var baslangic = servis.TeslimTarihi.Value.AddSeconds(-1);
                    var bitis = servis.TeslimTarihi.Value.AddSeconds(1);
                    // Counts services delivered in the window with the same total. If two such
                    // deliveries exist, the matching Satis cannot be tied to this one.
                    var ayniAndaTeslimEdilenServisSayisi = _context.Servisler.Count(x =>
                        x.TeslimTarihi >= baslangic &&
                        x.TeslimTarihi <= bitis &&
                        x.ToplamUcret == servis.ToplamUcret);
                    // Matches non-cancelled sales in the window with the same total and no items,
                    // as DurumTeslim creates. Take(2) is enough to tell "exactly one" from "more
                    // than one".
                    var servisTeslimOdemeTipiListesi = _context.Satislar
                        .AsNoTracking()
                        .Where(x
                            => x.Tarih >= baslangic
                            && x.Tarih <= bitis
                            && x.Toplam == servis.ToplamUcret
                            && !x.IptalMi
                            && !x.Kalemler.Any())
                        .Select(x => x.OdemeTipi)
                        .Take(2)
                        .ToList();
                    // The type is shown only when both the service and the sale are unique and the
                    // sale's type is one of the three direct payment types. For example, two
                    // 150.00 deliveries in the same second leave the type blank. The inferred
                    // value is not saved.
                    if (ayniAndaTeslimEdilenServisSayisi == 1 &&
                        servisTeslimOdemeTipiListesi.Count == 1 &&
                        (servisTeslimOdemeTipiListesi[0] == "Nakit" ||
                         servisTeslimOdemeTipiListesi[0] == "Kart" ||
                         servisTeslimOdemeTipiListesi[0] == "Havale"))
                    {
                        servis.TeslimOdemeTipi = servisTeslimOdemeTipiListesi[0];
                    }
                }
            }
            
            servis.Islemler = _context.ServisIslemleri
                .Where(x => x.ServisId == id)
                .OrderByDescending(x => x.Tarih)
                .ToList();

            return View(servis);
        }

        /// <summary>
        /// Shows the lock-password form. The model flags whether a lock is configured at all.
        /// </summary>
        public IActionResult YetkiliAc(int id)
        {
            var servis = _context.Servisler.FirstOrDefault(x => x.Id == id);
            if (servis == null) return RedirectToAction("Index");

            var ayar = _context.Ayarlar.FirstOrDefault();
            var model = BuildAuthorizationViewModel(servis, ayar);
            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public IActionResult YetkiliAc(ServisKilitDogrulamaViewModel model)
        {
            var servis = _context.Servisler.FirstOrDefault(x => x.Id == model.ServisId);
            if (servis == null) return RedirectToAction("Index");

            var ayar = _context.Ayarlar.FirstOrDefault();
            var viewModel = BuildAuthorizationViewModel(servis, ayar);

            // Surrounding spaces in the typed password are ignored.
            model.ServisKilitSifresi = (model.ServisKilitSifresi ?? string.Empty).Trim();

            // Without an active lock and a stored hash, access cannot be granted, and this check
            // runs before any validation.
            if (!IsServiceLockConfigured(ayar))
            {
                TempData["error"] = "Servis kilidi tanimli degil. Once Ayarlar ekranindan servis kilit sifresini olusturun.";
                return View(viewModel);
            }

            if (!ModelState.IsValid)
            {
                return View(viewModel);
            }

            var dogrulama = _servisKilitGuvenlikService.VerifySecret(ayar.ServisKilitSifreHash, model.ServisKilitSifresi);
            // Only Failed is rejected. SuccessRehashNeeded is treated as a match.
            if (dogrulama == Microsoft.AspNetCore.Identity.PasswordVerificationResult.Failed)
            {
                ModelState.AddModelError(nameof(model.ServisKilitSifresi), "Sifre hatali.");
                return View(viewModel);
            }

            // For a completed record this also opens post-delivery operations, which
            // CanAccessTeslimSonrasiIslem requires on top of the grant. It is saved before Grant.
            if (ServisDurumHelper.IsCompletedStatus(servis.Durum))
            {
                servis.TeslimSonrasiIslemAcik = true;
                _context.SaveChanges();
            }

            _servisGeciciYetkiService.Grant(servis.Id);
            // Returns to the list with this record's operations panel requested open.
            return RedirectToAction(nameof(Index), new { openIslemId = servis.Id });
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public IActionResult DurumHazir(int id)
        {
            var servis = _context.Servisler.Find(id);
            if (servis == null || ServisDurumHelper.IsCompletedStatus(servis.Durum)) return RedirectToAction("Index");

            servis.Durum = "Hazir";
            _context.SaveChanges();

            return RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public IActionResult DurumGuncelle(int id, string yeniDurum)
        {
            var servis = _context.Servisler.Find(id);
            if (servis == null) return RedirectToAction("Index");
            if (ServisDurumHelper.IsCompletedStatus(servis.Durum)) return RedirectToAction("Index");
            var normalized = ServisDurumHelper.NormalizeStatus(yeniDurum);
            if (!ServisDurumHelper.CanUpdateDirectly(normalized))
            {
                TempData["error"] = "Gecersiz servis durumu secildi.";
                return RedirectToAction("Index");
            }

            servis.Durum = normalized;
            _context.SaveChanges();

            return RedirectToAction("Index");
        }
        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public IActionResult DurumTeslim(int id, string odemeTipi, string teslimTipi, string teslimAlanAdSoyad)
        {
            var servis = _context.Servisler.FirstOrDefault(x => x.Id == id);
            if (servis == null)
            {
                return RedirectToAction("Index");
            }
            if (ServisDurumHelper.IsCompletedStatus(servis.Durum))
            {
                return RedirectToAction("Index");
            }

            // An empty delivery type means the customer took it. Only "Baskasi", matched
            // case-insensitively, needs a name, and the stored value is always one of the two
            // canonical spellings.
            teslimTipi = string.IsNullOrWhiteSpace(teslimTipi) ? "Kendisi" : teslimTipi.Trim();
            teslimAlanAdSoyad = string.IsNullOrWhiteSpace(teslimAlanAdSoyad) ? string.Empty : teslimAlanAdSoyad.Trim();
            if (string.Equals(teslimTipi, "Baskasi", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(teslimAlanAdSoyad))
                {
                    TempData["error"] = "Baskasina teslim icin ad soyad girilmelidir.";
                    return RedirectToAction("Index");
                }

                servis.TeslimTipi = "Baskasi";
                servis.TeslimAlanAdSoyad = teslimAlanAdSoyad;
            }
            else
            {
                servis.TeslimTipi = "Kendisi";
                // When the customer takes the device, the receiver name is copied from MusteriAd.
                servis.TeslimAlanAdSoyad = servis.MusteriAd;
            }

            // Status, delivery time and the post-delivery flag are set in memory first. If the
            // Cari check below fails, the action returns before SaveChanges, so none of them is
            // written.
            servis.Durum = ServisDurumHelper.GetCompletionStatus(servis.Durum);
            servis.TeslimTarihi = DateTime.Now;
            servis.TeslimSonrasiIslemAcik = true;
            var teslimOdemeTipi = NormalizeServisTeslimOdemeTipi(odemeTipi);
            servis.TeslimOdemeTipi = teslimOdemeTipi;
            // Paying to "Cari" needs a linked Cari. For example, odemeTipi "cari" normalizes to
            // "Cari", and with a null CariId the delivery is refused.
            var cariTahsilat = string.Equals(teslimOdemeTipi, "Cari", StringComparison.OrdinalIgnoreCase) && servis.CariId.HasValue;
            if (teslimOdemeTipi == "Cari" && !cariTahsilat)
            {
                TempData["error"] = "Cari hesaba teslim icin servis kaydina bir cari baglanmalidir.";
                return RedirectToAction("Index");
            }

            // A total of 0 or less posts nothing. The record is still delivered.
            if (servis.ToplamUcret > 0)
            {
                if (cariTahsilat)
                {
                    // The Cari debit uses the document number "SRV-" plus the zero-padded id.
                    // Detay and AddTeslimSonrasiCariFarkiIfNeeded find the debit by this number
                    // later.
                    var evrakNo = BuildServisEvrakNo(servis.Id);
                    _context.CariHareketler.Add(new CariHareket
                    {
                        CariId = servis.CariId!.Value,
                        IslemTuru = CariIslemTuru.ServisBorc,
                        Tutar = servis.ToplamUcret,
                        Aciklama = evrakNo + " numarali servis kaydi cari hesaba aktarildi.",
                        Tarih = servis.TeslimTarihi.Value,
                        EvrakNo = evrakNo
                    });
                }
                else
                {
                    // A sale with Kaynak "Servis" and no items. Detay relies on this shape (an
                    // empty Kalemler collection, matching total and time) to recover the payment
                    // type.
                    _context.Satislar.Add(new Satis
                    {
                        Kaynak = "Servis",
                        ServisId = servis.Id,
                        Tarih = DateTime.Now,
                        OdemeTipi = teslimOdemeTipi,
                        Toplam = servis.ToplamUcret,
                        Kalemler = new List<SatisKalem>()
                    });
                }
            }

            _context.SaveChanges();
            return RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public IActionResult IslemEkle(int servisId, string aciklama, decimal ucret)
        {
            var servis = _context.Servisler.FirstOrDefault(x => x.Id == servisId);
            if (servis == null) return RedirectToAction("Index");
            if (!CanAccessTeslimSonrasiIslem(servis)) return RedirectToAction("Index");
            var servisTamamlandi = ServisDurumHelper.IsCompletedStatus(servis.Durum);
            var eskiToplam = servis.ToplamUcret;

            // A blank description becomes "Servis Islemi". The price is not checked, so a negative
            // or zero value is stored as given.
            if (string.IsNullOrWhiteSpace(aciklama))
                aciklama = "Servis Islemi";

            var islem = new ServisIslem
            {
                ServisId = servisId,
                Aciklama = aciklama,
                Ucret = ucret,
                Tarih = DateTime.Now
            };

            _context.ServisIslemleri.Add(islem);
            // Saved first so the new row is included in the sum below.
            _context.SaveChanges();

            // The total is summed as double in the query and cast back to decimal. For example,
            // operations of 100 and 50.5 give 150.5.
            var yeniToplam = (decimal)_context.ServisIslemleri.Where(x => x.ServisId == servisId).Sum(x => (double)x.Ucret);
            servis.ToplamUcret = yeniToplam;

            // The difference is measured between the stored ToplamUcret before and after, not
            // against Ucret.
            var finansHareketi = servisTamamlandi ? BuildTeslimSonrasiFinansHareketi(servis.Id, eskiToplam, yeniToplam) : null;
            if (servisTamamlandi)
            {
                // On a completed record one added operation uses up the unlock. Both the flag and
                // the grant are reset and saved with the total.
                servis.TeslimSonrasiIslemAcik = false;
                _servisGeciciYetkiService.Clear(servis.Id);
            }

            if (finansHareketi != null)
            {
                _context.ServisFinansHareketleri.Add(finansHareketi);
                AddTeslimSonrasiCariFarkiIfNeeded(servis, finansHareketi);
            }

            _context.SaveChanges();

            return RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public IActionResult IslemSil(int id)
        {
            var islem = _context.ServisIslemleri.FirstOrDefault(x => x.Id == id);
            if (islem == null) return RedirectToAction("Index");

            var servis = _context.Servisler.FirstOrDefault(x => x.Id == islem.ServisId);
            if (servis == null) return RedirectToAction("Index");
            if (!CanAccessTeslimSonrasiIslem(servis)) return RedirectToAction("Index");
            var servisTamamlandi = ServisDurumHelper.IsCompletedStatus(servis.Durum);
            var eskiToplam = servis.ToplamUcret;

            _context.ServisIslemleri.Remove(islem);
            _context.SaveChanges();

            // Recomputed from the remaining rows. With no rows left, the sum is 0.
            var yeniToplam = (decimal)_context.ServisIslemleri.Where(x => x.ServisId == servis.Id).Sum(x => (double)x.Ucret);
            servis.ToplamUcret = yeniToplam;

            var finansHareketi = servisTamamlandi ? BuildTeslimSonrasiFinansHareketi(servis.Id, eskiToplam, yeniToplam) : null;

            if (finansHareketi != null)
            {
                _context.ServisFinansHareketleri.Add(finansHareketi);
                AddTeslimSonrasiCariFarkiIfNeeded(servis, finansHareketi);
            }

            _context.SaveChanges();

            // Returns with this record's panel requested open, so several deletions can follow one
            // another.
            return RedirectToAction(nameof(Index), new { openIslemId = servis.Id });
        }

        /// <summary>
        /// Returns the operations panel fragment. Errors are sent as small HTML alerts because the
        /// caller inserts the response straight into the page.
        /// </summary>
        public IActionResult Islemler(int id)
        {
            var servis = _context.Servisler.FirstOrDefault(x => x.Id == id);
            if (servis == null)
            {
                return Content("<div class='alert alert-danger mb-0'>Servis kaydi bulunamadi.</div>", "text/html");
            }

            if (!CanAccessTeslimSonrasiIslem(servis))
            {
                return Content("<div class='alert alert-warning mb-0'>Bu kayit icin yetkiniz yok.</div>", "text/html");
            }

            var islemler = _context.ServisIslemleri
                .Where(x => x.ServisId == id)
                .OrderByDescending(x => x.Tarih)
                .ToList();
            ViewBag.Servis = servis;
            // Only photos of stage "Bitis" are listed in the panel, oldest first.
            ViewBag.BitisFotograflari = _context.ServisFotograflari.AsNoTracking()
                .Where(x => x.ServisId == id && x.Asama == "Bitis").OrderBy(x => x.Tarih).ToList();
            return PartialView(islemler);
        }

        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public IActionResult Sil(int id)
        {
            var servis = _context.Servisler.FirstOrDefault(x => x.Id == id);
            if (servis == null)
            {
                return RedirectToAction("Index");
            }
            if (ServisDurumHelper.IsCompletedStatus(servis.Durum))
            {
                TempData["error"] = "Teslim veya iade edilmis servis kaydi silinemez.";
                return RedirectToAction("Index");
            }
            var photos = HttpContext.RequestServices.GetRequiredService<ServisFotografService>();
            // Photo file paths are gathered before the record is removed. The files are deleted
            // only after SaveChanges succeeds.
            var paths = _context.ServisFotograflari.AsNoTracking().Where(x => x.ServisId == servis.Id).ToList().Select(photos.GetPath).ToList();
            _context.Servisler.Remove(servis);
            _context.SaveChanges();
            foreach (var path in paths)
            {
                // A file that cannot be deleted, because of an IO or permission error, is skipped
                // so the rest are still tried and the redirect still happens.
                try { System.IO.File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            return RedirectToAction("Index");
        }

        /// <summary>
        /// Editing is open for records that are not completed. A completed record needs an active
        /// temporary grant.
        /// </summary>
        private bool CanAccessEdit(Servis servis)
        {
            if (!ServisDurumHelper.IsCompletedStatus(servis.Durum))
            {
                return true;
            }

            return _servisGeciciYetkiService.HasAccess(servis.Id);
        }

        /// <summary>
        /// Stricter than CanAccessEdit: a completed record also needs TeslimSonrasiIslemAcik set,
        /// which YetkiliAc sets and IslemEkle clears.
        /// </summary>
        private bool CanAccessTeslimSonrasiIslem(Servis servis)
        {
            if (!ServisDurumHelper.IsCompletedStatus(servis.Durum))
            {
                return true;
            }

            return servis.TeslimSonrasiIslemAcik && _servisGeciciYetkiService.HasAccess(servis.Id);
        }

        /// <summary>
        /// Builds one log per changed field among name, phone, brand, model, IMEI, fault, price and
        /// device password. All logs from one edit share the same timestamp.
        /// </summary>
        private List<ServisDegisiklikLog> BuildTeslimSonrasiDegisiklikLoglari(Servis mevcutServis, Servis guncelServis)
        {
            var logs = new List<ServisDegisiklikLog>();
            var islemTarihi = DateTime.Now;

            AddLogIfChanged(logs, mevcutServis.Id, nameof(Servis.MusteriAd), mevcutServis.MusteriAd, guncelServis.MusteriAd, islemTarihi);
            AddLogIfChanged(logs, mevcutServis.Id, nameof(Servis.Telefon), mevcutServis.Telefon, guncelServis.Telefon, islemTarihi);
            AddLogIfChanged(logs, mevcutServis.Id, nameof(Servis.Marka), mevcutServis.Marka, guncelServis.Marka, islemTarihi);
            AddLogIfChanged(logs, mevcutServis.Id, nameof(Servis.Model), mevcutServis.Model, guncelServis.Model, islemTarihi);
            AddLogIfChanged(logs, mevcutServis.Id, nameof(Servis.IMEI), mevcutServis.IMEI, guncelServis.IMEI, islemTarihi);
            AddLogIfChanged(logs, mevcutServis.Id, nameof(Servis.Ariza), mevcutServis.Ariza, guncelServis.Ariza, islemTarihi);
            AddLogIfChanged(logs, mevcutServis.Id, nameof(Servis.Ucret), mevcutServis.Ucret, guncelServis.Ucret, islemTarihi);
            AddLogIfChanged(logs, mevcutServis.Id, nameof(Servis.CihazSifre), mevcutServis.CihazSifre, guncelServis.CihazSifre, islemTarihi);

            return logs;
        }

        private void AddLogIfChanged(
            List<ServisDegisiklikLog> logs,
            int servisId,
            string alanAdi,
            string? eskiDeger,
            string? yeniDeger,
            DateTime islemTarihi)
        {
            // Both sides are trimmed and blank becomes empty, so null, "" and "  " count as equal
            // and produce no log.
            var eski = NormalizeText(eskiDeger);
            var yeni = NormalizeText(yeniDeger);
            if (string.Equals(eski, yeni, StringComparison.Ordinal))
            {
                return;
            }

            logs.Add(CreateDegisiklikLog(servisId, alanAdi, eski, yeni, islemTarihi));
        }

        private void AddLogIfChanged(
            List<ServisDegisiklikLog> logs,
            int servisId,
            string alanAdi,
            decimal? eskiDeger,
            decimal? yeniDeger,
            DateTime islemTarihi)
        {
            // Prices are compared as "0.00" strings formatted with the current culture, so null
            // and 0 count as equal. For example, 12.5 and 12.50 both give the same text and are
            // not logged.
            var eski = NormalizeDecimal(eskiDeger);
            var yeni = NormalizeDecimal(yeniDeger);
            if (string.Equals(eski, yeni, StringComparison.Ordinal))
            {
                return;
            }

            logs.Add(CreateDegisiklikLog(servisId, alanAdi, eski, yeni, islemTarihi));
        }

        private ServisDegisiklikLog CreateDegisiklikLog(
            int servisId,
            string alanAdi,
            string eskiDeger,
            string yeniDeger,
            DateTime islemTarihi)
        {
            return new ServisDegisiklikLog
            {
                ServisId = servisId,
                AlanAdi = alanAdi,
                EskiDeger = eskiDeger,
                YeniDeger = yeniDeger,
                IslemTipi = TeslimSonrasiDuzenlemeIslemTipi,
                Aciklama = TeslimSonrasiDuzenlemeAciklamasi,
                IslemTarihi = islemTarihi
            };
        }

        private static string NormalizeText(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        private static string NormalizeDecimal(decimal? value)
        {
            return (value ?? 0m).ToString("0.00");
        }

        private ServisFinansHareket? BuildTeslimSonrasiFinansHareketi(Servis mevcutServis, Servis guncelServis)
        {
            return BuildTeslimSonrasiFinansHareketi(
                mevcutServis.Id,
                mevcutServis.Ucret ?? 0m,
                guncelServis.Ucret ?? 0m);
        }

        /// <summary>
        /// Returns null when the difference rounds to zero at two decimals, using away-from-zero
        /// rounding. For example, 100 to 120.004 gives an increase of 20.00, 0.004 gives null, and
        /// -0.005 gives a decrease of 0.01. Tutar is always the positive rounded amount.
        /// </summary>
        private ServisFinansHareket? BuildTeslimSonrasiFinansHareketi(int servisId, decimal eskiTutar, decimal yeniTutar)
        {
            var fark = yeniTutar - eskiTutar;
            if (decimal.Round(fark, 2, MidpointRounding.AwayFromZero) == 0)
            {
                return null;
            }

            return new ServisFinansHareket
            {
                ServisId = servisId,
                HareketTarihi = DateTime.Now,
                HareketTipi = fark > 0 ? TeslimSonrasiUcretArtisiTipi : TeslimSonrasiUcretAzalisiTipi,
                Tutar = Math.Abs(decimal.Round(fark, 2, MidpointRounding.AwayFromZero)),
                Aciklama = TeslimSonrasiUcretFarkiAciklamasi
            };
        }

        /// <summary>
        /// Mirrors a price difference on the Cari only if the record is linked to one and its
        /// delivery was charged there, shown by a non-cancelled ServisBorc with the record's SRV
        /// number. Cash, card or transfer deliveries get no Cari movement.
        /// </summary>
        private void AddTeslimSonrasiCariFarkiIfNeeded(Servis servis, ServisFinansHareket finansHareketi)
        {
            if (!servis.CariId.HasValue || finansHareketi.Tutar <= 0)
            {
                return;
            }

            var evrakNo = BuildServisEvrakNo(servis.Id);
            var cariServiseAcikMi = _context.CariHareketler.Any(x =>
                x.CariId == servis.CariId!.Value &&
                !x.IptalMi &&
                x.IslemTuru == CariIslemTuru.ServisBorc &&
                x.EvrakNo == evrakNo);
            if (!cariServiseAcikMi)
            {
                return;
            }

            // An increase adds more ServisBorc. A decrease is posted as ParaCikis for the same
            // amount, under the same document number.
            var artis = string.Equals(finansHareketi.HareketTipi, TeslimSonrasiUcretArtisiTipi, StringComparison.Ordinal);
            _context.CariHareketler.Add(new CariHareket
            {
                CariId = servis.CariId!.Value,
                IslemTuru = artis ? CariIslemTuru.ServisBorc : CariIslemTuru.ParaCikis,
                Tutar = finansHareketi.Tutar,
                Aciklama = artis
                    ? evrakNo + " servis teslim sonrasi ucret artisi cari hesaba aktarildi."
                    : evrakNo + " servis teslim sonrasi ucret azalisi cari bakiyeden dusuldu.",
                Tarih = finansHareketi.HareketTarihi,
                EvrakNo = evrakNo
            });
        }

        /// <summary>
        /// The lock counts as configured only when a settings row exists, the lock is active, and a
        /// hash is stored.
        /// </summary>
        private static bool IsServiceLockConfigured(Ayar? ayar)
        {
            return ayar != null &&
                   ayar.ServisKilitAktifMi &&
                   !string.IsNullOrWhiteSpace(ayar.ServisKilitSifreHash);
        }

        private static ServisKilitDogrulamaViewModel BuildAuthorizationViewModel(Servis servis, Ayar? ayar)
        {
            return new ServisKilitDogrulamaViewModel
            {
                ServisId = servis.Id,
                MusteriAd = servis.MusteriAd ?? string.Empty,
                Cihaz = servis.Cihaz ?? string.Empty,
                ServisKilidiTanimsiz = !IsServiceLockConfigured(ayar)
            };
        }

        /// <summary>
        /// Fills the Cari drop-down with active records only, sorted by name. Entries read "AdSoyad
        /// - Telefon" when a phone exists.
        /// </summary>
        private void LoadCariSelectList(int? selectedCariId = null)
        {
            ViewBag.Cariler = _context.Cariler.AsNoTracking()
                .Where(x => x.AktifMi)
                .OrderBy(x => x.AdSoyad)
                .Select(x => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem
                {
                    Value = x.Id.ToString(),
                    Text = string.IsNullOrWhiteSpace(x.Telefon) ? x.AdSoyad : x.AdSoyad + " - " + x.Telefon,
                    Selected = selectedCariId.HasValue && x.Id == selectedCariId.Value
                })
                .ToList();
        }

        /// <summary>
        /// Returns the chosen Cari, or null when none was chosen or it is invalid. A missing or
        /// inactive Cari also adds a CariId model error, so a stale selection blocks saving.
        /// </summary>
        private Cari? ValidateServiceCari(int? cariId)
        {
            if (!cariId.HasValue)
            {
                return null;
            }

            var cari = _context.Cariler.FirstOrDefault(x => x.Id == cariId.Value);
            if (cari == null)
            {
                ModelState.AddModelError(nameof(Servis.CariId), "Secilen cari bulunamadi.");
                return null;
            }

            if (!cari.AktifMi)
            {
                ModelState.AddModelError(nameof(Servis.CariId), "Pasif cari hesabina servis kaydi acilamaz.");
                return null;
            }

            return cari;
        }

        /// <summary>
        /// Zero or negative ids become null. For example, 0 from an empty drop-down choice means no
        /// Cari.
        /// </summary>
        private static int? NormalizeCariId(int? cariId)
        {
            return cariId.HasValue && cariId.Value > 0 ? cariId : null;
        }

        /// <summary>
        /// Fills only blank fields from the Cari. A typed name or phone is kept.
        /// </summary>
        private void FillServiceCustomerFromCari(Servis servis, Cari? cari)
        {
            if (cari == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(servis.MusteriAd))
            {
                servis.MusteriAd = cari.AdSoyad;
                ModelState.Remove(nameof(Servis.MusteriAd));
            }

            if (string.IsNullOrWhiteSpace(servis.Telefon) && !string.IsNullOrWhiteSpace(cari.Telefon))
            {
                servis.Telefon = cari.Telefon;
            }
        }
        /// <summary>
        /// Builds the document number shared by delivery and price-difference movements. For
        /// example, id 42 gives "SRV-000042".
        /// </summary>
        private static string BuildServisEvrakNo(int servisId)
        {
            return "SRV-" + servisId.ToString("000000");
        }

        /// <summary>
        /// Maps free-form payment input to one of "Nakit", "Kart", "Havale" or "Cari",
        /// case-insensitively. For example, "eft" gives "Havale", and blank or anything unknown
        /// gives "Nakit".
        /// </summary>
        private static string NormalizeServisTeslimOdemeTipi(string? odemeTipi)
        {
            var normalized = string.IsNullOrWhiteSpace(odemeTipi) ? "Nakit" : odemeTipi.Trim();
            if (string.Equals(normalized, "Pesin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "Peşin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "Nakit", StringComparison.OrdinalIgnoreCase))
            {
                return "Nakit";
            }

            if (string.Equals(normalized, "Kart", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "KrediKartı", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "KrediKarti", StringComparison.OrdinalIgnoreCase))
            {
                return "Kart";
            }

            if (string.Equals(normalized, "Havale", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "EFT", StringComparison.OrdinalIgnoreCase))
            {
                return "Havale";
            }

            if (string.Equals(normalized, "Cari", StringComparison.OrdinalIgnoreCase))
            {
                return "Cari";
            }

            return "Nakit";
        }
        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public IActionResult KameraBaslat(string command = "start")
        {
            var remote = HttpContext.Connection.RemoteIpAddress;
            if (remote == null || !System.Net.IPAddress.IsLoopback(remote) || Request.Headers.ContainsKey("X-Terminal-Code"))
            {
                return StatusCode(StatusCodes.Status403Forbidden, new { error = "Kamera islemini bu PC'nin masaustu uygulamasindan baslatin." });
            }

            try
            {
                // "configure" calls Start(true) and "start" calls Start(false). Any other command,
                // or a failure in Start, returns 400 with the exception message.
                var message = command switch
                {
                    "start" => DroidCamLauncher.Start(false),
                    "configure" => DroidCamLauncher.Start(true),
                    _ => throw new InvalidOperationException("Gecersiz kamera islemi.")
                };
                return Ok(new { message });
            }
            catch (Exception ex) { return BadRequest(new { error = ex.Message }); }
        }
        /// <summary>
        /// Identifies who added photos and drafts: the X-Request-Code header if present, else the
        /// signed-in user name, else the machine name. Draft lookups match on this value, so a
        /// different actor cannot see or reuse a draft.
        /// </summary>
        private string GetPhotoActor() => Request.Headers["X-Request-Code"].FirstOrDefault() ?? User.Identity?.Name ?? Environment.MachineName;
        /// <summary>
        /// Lets a background uploader ask whether its draft id has already produced a service. A
        /// malformed id gives 400, and an unknown id or another actor's draft gives 404.
        /// </summary>
        public async Task<IActionResult> FotografKayitOnayi(string id, CancellationToken cancellationToken)
        {
            if (!Guid.TryParseExact(id, "N", out _)) return BadRequest();
            var draft = await _context.ServisFotoKayitOnaylari.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id && x.Ekleyen == GetPhotoActor(), cancellationToken);
            return draft == null ? NotFound() : Json(new { id = draft.ServisId });
        }
        /// <summary>
        /// Shows all photos of a record, oldest first. Editing is offered only when
        /// CanAccessTeslimSonrasiIslem allows it.
        /// </summary>
        public IActionResult Fotograflar(int id, bool modal = false)
        {
            var servis = _context.Servisler.AsNoTracking().FirstOrDefault(x => x.Id == id);
            if (servis == null) return NotFound();
            ViewBag.Servis = servis;
            ViewBag.FotografModal = modal;
            ViewBag.FotografDuzenlenebilir = CanAccessTeslimSonrasiIslem(servis);
            return View(_context.ServisFotograflari.AsNoTracking().Where(x => x.ServisId == id).OrderBy(x => x.Tarih).ToList());
        }
        /// <summary>
        /// Serves one stored photo file as JPEG. It returns 404 when the row or the file is
        /// missing, and no-store keeps browsers from caching it.
        /// </summary>
        public IActionResult Fotograf(int id)
        {
            var photo = _context.ServisFotograflari.AsNoTracking().FirstOrDefault(x => x.Id == id);
            if (photo == null) return NotFound();
            var path = HttpContext.RequestServices.GetRequiredService<ServisFotografService>().GetPath(photo);
            if (!System.IO.File.Exists(path)) return NotFound();
            Response.Headers.CacheControl = "private, no-store";
            Response.Headers["X-Content-Type-Options"] = "nosniff";
            return PhysicalFile(path, "image/jpeg");
        }
        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        [RequestSizeLimit(2_097_152)]
        [RequestFormLimits(ValueLengthLimit = 2_097_152)]
        public async Task<IActionResult> FotografEkle(int servisId, string asama, string image, CancellationToken cancellationToken, string? aktarimId = null, string? fotoTaslakId = null)
        {
            var service = await _context.Servisler.FindAsync(new object[] { servisId }, cancellationToken);
            if (service == null)
            {
                return NotFound();
            }

            try
            {
                // A supplied aktarimId must be a 32-hex-digit Guid, or the request is refused
                // before anything else.
                if (aktarimId != null && !Guid.TryParseExact(aktarimId, "N", out _))
                {
                    return BadRequest();
                }
                await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);
                if (aktarimId != null)
                {
                    var existing = await _context.ServisFotoAktarimOnaylari.FindAsync(new object[] { aktarimId }, cancellationToken);
                    if (existing != null)
                    {
                        // A repeated aktarimId for the same service and stage answers as if it
                        // were saved again. The same id for another service or stage gives 409.
                        // Returning here leaves the transaction uncommitted, which writes nothing.
                        return existing.ServisId == servisId && existing.Asama == asama ? Ok(new { message = "Fotograf kaydedildi.", aktarimId }) : Conflict();
                    }
                }
                // The access check is skipped only for "Kabul" photos whose draft belongs to this
                // service and this actor, which covers intake photos sent after a background
                // Create.
                var backgroundIntakePhoto = asama == "Kabul" && fotoTaslakId != null && await _context.ServisFotoKayitOnaylari.AnyAsync(x => x.Id == fotoTaslakId && x.ServisId == servisId && x.Ekleyen == GetPhotoActor(), cancellationToken);
                if (!CanAccessTeslimSonrasiIslem(service) && !backgroundIntakePhoto) return StatusCode(403, new { error = "Teslim sonrasi fotograf icin servis yetkisi gerekli." });
                var bytes = ServisFotografService.DecodeImage(image ?? "");
                // The photo and the aktarimId confirmation are committed together, so a retry
                // after a failure is not mistaken for a finished upload.
                await HttpContext.RequestServices.GetRequiredService<ServisFotografService>().AddAsync(servisId, asama, new[] { bytes }, GetPhotoActor(), cancellationToken);
                if (aktarimId != null)
                {
                    _context.ServisFotoAktarimOnaylari.Add(new ServisFotoAktarimOnayi { Id = aktarimId, ServisId = servisId, Asama = asama });
                    await _context.SaveChangesAsync(cancellationToken);
                }
                await transaction.CommitAsync(cancellationToken);
                return Ok(new { message = "Fotograf kaydedildi.", aktarimId });
            }
            catch (InvalidOperationException ex)
            {
                return BadRequest(new { error = ex.Message });
            }
        }
        [HttpPost]
        [ValidateAntiForgeryTokenUnlessClientTerminal]
        public async Task<IActionResult> FotografSil(int id, CancellationToken cancellationToken)
        {
            var photo = await _context.ServisFotograflari.FindAsync(new object[] { id }, cancellationToken);
            if (photo == null) return NotFound();
            var service = await _context.Servisler.FindAsync(new object[] { photo.ServisId }, cancellationToken);
            if (service == null || !CanAccessTeslimSonrasiIslem(service)) return StatusCode(403);
            // The path is resolved before the row is removed, and the file is deleted only after
            // the removal is saved.
            var path = HttpContext.RequestServices.GetRequiredService<ServisFotografService>().GetPath(photo);
            _context.Remove(photo);
            await _context.SaveChangesAsync(cancellationToken);
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            return Ok(new { message = "Fotograf silindi." });
        }
    }
}
