using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Models;
using PerakendeSatis.Data;
using ClosedXML.Excel;
using PerakendeSatis.Helpers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace PerakendeSatis.Controllers
{
    public class UrunController : Controller
    {
        private readonly AppDbContext _context;
        private readonly PricingService _pricingService;
        private readonly CalculationService _calculationService;

        public UrunController(AppDbContext context, PricingService pricingService, CalculationService calculationService)
        {
            _context = context;
            _pricingService = pricingService;
            _calculationService = calculationService;
        }

        // ================= URUN LISTESI =================
        // ================= URUN LISTESI (READ-ONLY, RAPORLAMA AMAÇLI) =================
        public async Task<IActionResult> Index(string? q, int sayfa = 1, int kartlar = 0)
        {
            if (kartlar == 1) {
                Response.Cookies.Append("urun_gorunum", "ikarge", new CookieOptions { Expires = DateTimeOffset.UtcNow.AddYears(1) });
                return RedirectToAction(nameof(Index), new { q = q, sayfa = sayfa });
            } else if (kartlar == 0 && Request.Query.ContainsKey("kartlar")) {
                Response.Cookies.Append("urun_gorunum", "tablo", new CookieOptions { Expires = DateTimeOffset.UtcNow.AddYears(1) });
                return RedirectToAction(nameof(Index), new { q = q, sayfa = sayfa });
            }

            if (Request.Cookies["urun_gorunum"] == "ikarge" && Request.Headers["Referer"].ToString().Contains("/Urun") == false) {
                return RedirectToAction(nameof(Index), new { q = q, sayfa = sayfa, kartlar = 1 });
            } else if (Request.Cookies["urun_gorunum"] == "tablo" && Request.Headers["Referer"].ToString().Contains("/Urun") == false && Request.Query.Count == 0) {
                ViewBag.ForceTable = true;
            }

            if (sayfa < 1) sayfa = 1;

            double defaultFx = await _pricingService.GetBaseFxRateAsync();
            // Cookie'den oku
            double gorunumKuru = defaultFx;
            if (Request.Cookies.TryGetValue("fx_value", out string? fxCookie))
            {
                double.TryParse(fxCookie, System.Globalization.CultureInfo.InvariantCulture, out gorunumKuru);
            }
            if (gorunumKuru <= 0) gorunumKuru = defaultFx;

            string fxDesc = "TCMB";

            var query = _context.Urunler
                                .Include(u => u.UrunFiyatlari)
                                    .ThenInclude(f => f.Musteri)
                                .Include(u => u.UrunKategoriOzellikler)
                                    .ThenInclude(x => x.Ozellik)
                                        .ThenInclude(x => x.Kategori)
                                .Include(u => u.UrunKategoriOzellikler)
                                    .ThenInclude(x => x.Ozellik)
                                        .ThenInclude(x => x.Grup)
                                .Include(u => u.Ozellikler)
                                    .ThenInclude(x => x.OzellikListesi)
                                .Where(u => u.SilindiMi == false);
            if (!string.IsNullOrWhiteSpace(q))
            {
                query = query.Where(u =>
                    u.Ad.Contains(q) ||
                    (u.SatisTipi == SatisTipi.Metre
                        ? u.Barkod.Replace("BRM", "") == q
                        : u.Barkod == q));
            }
            int toplamKayit = await query.CountAsync();
            int pageSize = 20;
            var urunler = await query.AsSplitQuery().OrderBy(x => x.Id).Skip((sayfa - 1) * pageSize).Take(pageSize).ToListAsync();

            ViewBag.Fiyatlar = await _pricingService.CalculatePricesAsync(urunler, gorunumKuru);
            ViewBag.GuncelKur = fxDesc;
            ViewBag.Sayfa = sayfa;
            ViewBag.ToplamSayfa = (int)Math.Ceiling(toplamKayit / (double)pageSize);
            return View(urunler);
        }

        // ================= URUN DETAY =================
        public IActionResult Details(int id)
        {
            var urun = _context.Urunler
                                .Include(x => x.Ozellikler)
                                    .ThenInclude(o => o.OzellikListesi)
                                        .ThenInclude(oz => oz.Kategori)
                                .Include(x => x.Ozellikler)
                                    .ThenInclude(o => o.OzellikListesi)
                                        .ThenInclude(oz => oz.Eleman)
                                .FirstOrDefault(x => x.Id == id && !x.SilindiMi);

            if (urun == null) return NotFound();

            return View(urun);
        }


        // ================= STOK GELDI (EKRANDAN) =================
        [HttpPost]
        public async Task<IActionResult> StokGeldi(int id, int giren, int iskarta = 0)
        {
            var urun = await _context.Urunler.FindAsync(id);
            if (urun == null) return NotFound();

            int uretilen = giren - iskarta;
            if (uretilen < 0) return BadRequest("Iskarta miktari stok artisindan buyuk olamaz.");

            urun.Stok += uretilen;
            await _context.SaveChangesAsync();

            _context.StokHareketleri.Add(new StokHareket
            {
                UrunId = urun.Id,
                Miktar = uretilen,
                Tip = StokHareketTipi.Giris,
                Tarih = DateTime.Now,
                BelgeNo = $"STOKGELDI-{id}",
                Aciklama = $"Stok geldi. Giren: {giren}, Iskarta: {iskarta}, Uretilen: {uretilen}",
                KullaniciAdi = User.Identity?.Name ?? "Sistem"
            });

            if (iskarta > 0)
            {
                _context.StokHareketleri.Add(new StokHareket
                {
                    UrunId = urun.Id,
                    Miktar = -iskarta,
                    Tip = StokHareketTipi.Cikis,
                    Tarih = DateTime.Now,
                    BelgeNo = $"STOKGELDI-{id}",
                    Aciklama = "Stok geldi - Iskarta",
                    KullaniciAdi = User.Identity?.Name ?? "Sistem"
                });
            }
            await _context.SaveChangesAsync();

            return Ok(new { yeniStok = urun.Stok, message = $"Stok guncellendi: {uretilen} adet eklendi." });
        }

        // ================= ÜRÜN OLUŞTURMA =================
        [HttpGet]
        public IActionResult Create(int? refId)
        {
            ViewBag.Kategoriler = _context.OzellikKategorileri.OrderBy(x => x.Adi).ToList();
            
            var model = new Urun();
            if (refId.HasValue)
            {
                var refUrun = _context.Urunler
                    .Include(u => u.Ozellikler)
                    .FirstOrDefault(u => u.Id == refId.Value);
                
                if (refUrun != null)
                {
                    model = new Urun
                    {
                        Barkod = "", // Kod sıfırlanır
                        Ad = "", // Ad sıfırlanır
                        AlisFiyat = refUrun.AlisFiyat,
                        AlisKuru = refUrun.AlisKuru,
                        AlisKdvHaricFiyat = refUrun.AlisKdvHaricFiyat,
                        AlisKdvToplamFiyat = refUrun.AlisKdvToplamFiyat,
                        SatisFiyat = refUrun.SatisFiyat,
                        Stok = 0, // Stok sıfırlanır
                        SemisYariMamul = refUrun.SemisYariMamul,
                        SatisTipi = refUrun.SatisTipi,
                        Bisac = refUrun.Bisac
                    };

                    // Özellikleri kopyala
                    if (refUrun.Ozellikler != null)
                    {
                        foreach (var oz in refUrun.Ozellikler)
                        {
                            model.Ozellikler.Add(new UrunOzellik
                            {
                                OzellikListesiId = oz.OzellikListesiId,
                                Deger = oz.Deger
                            });
                        }
                    }
                }
            }

            return View(model);
        }

        [HttpPost]
        public async Task<IActionResult> Create(Urun urun, List<int>? Kategoriler, List<int>? SecilenOzellikListesiId, List<int>? SecilenDeger, decimal? UsdPricing, decimal? EurPricing, decimal? TryPricing, decimal? RcPricing)
        {
            double fxRate = await _pricingService.GetBaseFxRateAsync();

            if (string.IsNullOrWhiteSpace(urun.Barkod))
            {
                urun.Barkod = _calculationService.GenerateNextBarkod();
            }

            if (urun.Barkod.StartsWith("BRM", StringComparison.OrdinalIgnoreCase))
                urun.SatisTipi = SatisTipi.Metre;
            else
                urun.SatisTipi = SatisTipi.Adet;

            urun.Ad = urun.Ad?.ToUpper() ?? "";

            // --- KUR BAZLI FİYATLARI HESAPLA ---
            urun.AlisKuru = await _pricingService.GetAlphabeticalRateAsync(urun.AlisParaBirimi);
            urun.AlisKdvHaricFiyat = _pricingService.CalculateCost(new UrunFiyat { AlisMaliyeti = urun.AlisFiyat, AlisParaBirimi = urun.AlisParaBirimi }, fxRate);
            urun.AlisKdvToplamFiyat = Math.Round(urun.AlisKdvHaricFiyat * (1 + (urun.KdvOrani / 100m)), 2);

            var session = await _pricingService.GetOrCreateActivePriceSessionAsync();

            if (session != null)
            {
                var emptyHistMusterisi = await _context.Musteriler.FirstOrDefaultAsync(m => m.MusteriTuru == MusteriTuru.Toptan);
                if (emptyHistMusterisi != null)
                {
                    var p = new UrunFiyat
                    {
                        AlisMaliyeti = urun.AlisFiyat,
                        AlisParaBirimi = urun.AlisParaBirimi,
                        ParaBirimi = urun.AlisParaBirimi.ToUpper(),
                        MusteriId = emptyHistMusterisi.Id
                    };
                    fxRate = await _pricingService.GetBaseFxRateAsync();
                    urun.SatisFiyat = _pricingService.CalculateCost(p,fxRate);
                }
            }

            // --- 2. STANDART ÜRÜN ÖZELLİKLERİNİ KAYDET (TEKİL/ÇOKLU) ---
            if (urun.Ozellikler == null)
            {
                urun.Ozellikler = new List<UrunOzellik>();
            }

            if (SecilenOzellikListesiId != null && SecilenOzellikListesiId.Count > 0)
            {
                for (int i = 0; i < SecilenOzellikListesiId.Count; i++)
                {
                    // Eğer bu özelliğin bir değeri/seçeneği varsa kaydet
                    if (SecilenDeger != null && SecilenDeger.Count > i && SecilenDeger[i] > 0)
                    {
                        urun.Ozellikler.Add(new UrunOzellik
                        {
                            OzellikListesiId = SecilenOzellikListesiId[i],
                            Deger = "ISLETILDI" // Standart belirteç
                        });
                    }
                }
            }

            // --- Kategoriler (Many-to-Many) ---
            if (Kategoriler != null && Kategoriler.Any())
            {
                urun.UrunKategoriOzellikler = new List<UrunKategoriOzellik>();
                
                // Gelen kategorilere göre işlem yap
                foreach(var katId in Kategoriler)
                {
                    // Bu kategorideki hangi özellikler seçilmiş?
                    var katSecilenIndexler = new List<int>();
                    if (SecilenOzellikListesiId != null && SecilenOzellikListesiId.Count > 0)
                    {
                        for (int i = 0; i < SecilenOzellikListesiId.Count; i++)
                        {
                            if (SecilenDeger != null && SecilenDeger.Count > i && SecilenDeger[i] > 0)
                            {
                                var ozellik = await _context.OzellikListeleri
                                    .Include(o => o.Eleman)
                                    .FirstOrDefaultAsync(o => o.Id == SecilenOzellikListesiId[i]);
                                // Eğer seçilen özellik bu kategoriye aitse
                                if (ozellik != null && ozellik.Eleman != null && ozellik.Eleman.OzellikKategoriId == katId)
                                {
                                    katSecilenIndexler.Add(i);
                                }
                            }
                        }
                    }

                    string? secilenOzelliklerJson = null;
                    if (katSecilenIndexler.Any())
                    {
                        var jsonList = new List<int[]>();
                        foreach (var idx in katSecilenIndexler)
                        {
                            jsonList.Add(new int[] { SecilenOzellikListesiId![idx], SecilenDeger![idx] });
                        }
                        secilenOzelliklerJson = System.Text.Json.JsonSerializer.Serialize(jsonList);
                    }

                    urun.UrunKategoriOzellikler.Add(new UrunKategoriOzellik
                    {
                        OzellikKategoriId = katId,
                        SecilenOzelliklerJson = secilenOzelliklerJson
                    });
                }
            }

            // Kaydet
            if (ModelState.IsValid)
            {
                _context.Urunler.Add(urun);
                await _context.SaveChangesAsync();

                // --- FİYAT SATIRLARINI OLUŞTUR ---
                await _pricingService.CreateDefaultPricesAsync(urun, session);

                if (session != null)
                {
                    try 
                    {
                        if (UsdPricing.HasValue)
                        {
                            var musteri = await _context.Musteriler.FirstOrDefaultAsync(x => x.Unvan == "Cyrorix Brüt" && x.MusteriTuru == MusteriTuru.Genel) 
                                      ?? await _context.Musteriler.FirstOrDefaultAsync(x => x.Unvan == "Cyrorix Brüt");
                            
                            if (musteri != null)
                            {
                                var h = await _context.UrunMusteriFiyatGecmisleri.FirstOrDefaultAsync(x => x.UrunId == urun.Id && x.MusteriId == musteri.Id && x.PriceSessionId == session.Id);
                                if (h != null) { h.GuncellenenFiyat = UsdPricing.Value; h.ParaBirimi = "USD"; h.KurDegeri = fxRate; }
                                else _context.UrunMusteriFiyatGecmisleri.Add(new UrunMusteriFiyatGecmisi { UrunId = urun.Id, MusteriId = musteri.Id, GuncellenenFiyat = UsdPricing.Value, ParaBirimi = "USD", KurDegeri = fxRate, PriceSessionId = session.Id, SatisTipi = urun.SatisTipi });
                            }
                        }
                        if (EurPricing.HasValue)
                        {
                            var musteri = await _context.Musteriler.FirstOrDefaultAsync(x => x.Unvan == "Cyrorix Net" && x.MusteriTuru == MusteriTuru.Genel) 
                                          ?? await _context.Musteriler.FirstOrDefaultAsync(x => x.Unvan == "Cyrorix Net");
                            
                            if (musteri != null)
                            {
                                var h = await _context.UrunMusteriFiyatGecmisleri.FirstOrDefaultAsync(x => x.UrunId == urun.Id && x.MusteriId == musteri.Id && x.PriceSessionId == session.Id);
                                if (h != null) { h.GuncellenenFiyat = EurPricing.Value; h.ParaBirimi = "EUR"; h.KurDegeri = fxRate; }
                                else _context.UrunMusteriFiyatGecmisleri.Add(new UrunMusteriFiyatGecmisi { UrunId = urun.Id, MusteriId = musteri.Id, GuncellenenFiyat = EurPricing.Value, ParaBirimi = "EUR", KurDegeri = fxRate, PriceSessionId = session.Id, SatisTipi = urun.SatisTipi });
                            }
                        }
                        if (TryPricing.HasValue)
                        {
                            var musteri = await _context.Musteriler.FirstOrDefaultAsync(x => x.Unvan == "Rc Öz" && x.MusteriTuru == MusteriTuru.Genel) 
                                          ?? await _context.Musteriler.FirstOrDefaultAsync(x => x.Unvan == "Rc Öz");
                            
                            if (musteri != null)
                            {
                                var h = await _context.UrunMusteriFiyatGecmisleri.FirstOrDefaultAsync(x => x.UrunId == urun.Id && x.MusteriId == musteri.Id && x.PriceSessionId == session.Id);
                                if (h != null) { h.GuncellenenFiyat = TryPricing.Value; h.ParaBirimi = "TRY"; }
                                else _context.UrunMusteriFiyatGecmisleri.Add(new UrunMusteriFiyatGecmisi { UrunId = urun.Id, MusteriId = musteri.Id, GuncellenenFiyat = TryPricing.Value, ParaBirimi = "TRY", PriceSessionId = session.Id, SatisTipi = urun.SatisTipi });
                            }
                        }
                        if (RcPricing.HasValue)
                        {
                            var musteri = await _context.Musteriler.FirstOrDefaultAsync(x => x.Unvan == "Rc Öz" && x.MusteriTuru == MusteriTuru.Genel) 
                                          ?? await _context.Musteriler.FirstOrDefaultAsync(x => x.Unvan == "Rc Öz");
                            
                            if (musteri != null)
                            {
                                var h = await _context.UrunMusteriFiyatGecmisleri.FirstOrDefaultAsync(x => x.UrunId == urun.Id && x.MusteriId == musteri.Id && x.PriceSessionId == session.Id);
                                if (h != null) { h.GuncellenenFiyat = RcPricing.Value; h.ParaBirimi = "USD(RC)"; h.KurDegeri = fxRate; }
                                else _context.UrunMusteriFiyatGecmisleri.Add(new UrunMusteriFiyatGecmisi { UrunId = urun.Id, MusteriId = musteri.Id, GuncellenenFiyat = RcPricing.Value, ParaBirimi = "USD(RC)", KurDegeri = fxRate, PriceSessionId = session.Id, SatisTipi = urun.SatisTipi });
                            }
                        }
                        await _context.SaveChangesAsync();
                    }
                    catch (Exception exLog)
                    {
                        ViewBag.ErrorDetailed = exLog.Message + (exLog.InnerException != null ? "\n" + exLog.InnerException.Message : "");
                    }
                }

                return RedirectToAction(nameof(Index));
            }

            ViewBag.Kategoriler = _context.OzellikKategorileri.OrderBy(x => x.Adi).ToList();
            return View(urun);
        }


        // ================= ÜRÜN DÜZENLE =================
        [HttpGet]
        public IActionResult Edit(int id)
        {
            var urun = _context.Urunler
                                .Include(x => x.Ozellikler)
                                .Include(x => x.UrunKategoriOzellikler)
                                .FirstOrDefault(x => x.Id == id);
            if (urun == null) return NotFound();

            ViewBag.Kategoriler = _context.OzellikKategorileri.OrderBy(x => x.Adi).ToList();

            // Pre-select categories for the edit form
            ViewBag.SecilenKategoriIds = urun.UrunKategoriOzellikler?.Select(x => x.OzellikKategoriId).ToList() ?? new List<int>();

            return View(urun);
        }

        [HttpPost]
        public async Task<IActionResult> Edit(Urun urun, List<int>? Kategoriler, List<int>? SecilenOzellikListesiId, List<int>? SecilenDeger, bool updateMevcut = false, decimal? UsdPricing = null, decimal? EurPricing = null, decimal? TryPricing = null, decimal? RcPricing = null)
        {
            double fxRate = await _pricingService.GetBaseFxRateAsync();

            if (string.IsNullOrWhiteSpace(urun.Barkod))
                urun.Barkod = _calculationService.GenerateNextBarkod();

            var mevcutUrun = await _context.Urunler
                                            .Include(u => u.UrunFiyatlari)
                                            .Include(u => u.Ozellikler)
                                            .Include(u => u.UrunKategoriOzellikler)
                                            .FirstOrDefaultAsync(u => u.Id == urun.Id);

            if (mevcutUrun == null)
                return NotFound();

            // --- MEVCUT ÜRÜN GÜNCELLEME ---
            mevcutUrun.Ad = urun.Ad?.ToUpper() ?? "";
            mevcutUrun.AlisFiyat = urun.AlisFiyat;
            mevcutUrun.AlisParaBirimi = urun.AlisParaBirimi;
            mevcutUrun.KdvOrani = urun.KdvOrani;
            mevcutUrun.Barkod = urun.Barkod;
            mevcutUrun.Stok = urun.Stok;

            mevcutUrun.SemisYariMamul = urun.SemisYariMamul;
            mevcutUrun.SemisMamulMu = urun.SemisYariMamul;

            // Manuel Edit
            if (urun.AlisFiyatManuelDegistiMi && urun.AlisKdvHaricFiyat > 0)
            {
               mevcutUrun.AlisKdvHaricFiyat = urun.AlisKdvHaricFiyat;
               mevcutUrun.AlisKuru = 1;
               mevcutUrun.AlisParaBirimi = "TL";
               mevcutUrun.AlisKdvToplamFiyat = Math.Round(urun.AlisKdvHaricFiyat * (1 + (urun.KdvOrani / 100m)), 2);
            }
            else
            {
                mevcutUrun.AlisKuru = await _pricingService.GetAlphabeticalRateAsync(urun.AlisParaBirimi);
                mevcutUrun.AlisKdvHaricFiyat = _pricingService.CalculateCost(new UrunFiyat { AlisMaliyeti = urun.AlisFiyat, AlisParaBirimi = urun.AlisParaBirimi }, fxRate);
                mevcutUrun.AlisKdvToplamFiyat = Math.Round(mevcutUrun.AlisKdvHaricFiyat * (1 + (urun.KdvOrani / 100m)), 2);
            }

            // --- 2. STANDART ÖZELLİKLERİ SİL VE YENİDEN EKLE ---
            if (mevcutUrun.Ozellikler == null)
                mevcutUrun.Ozellikler = new List<UrunOzellik>();

            mevcutUrun.Ozellikler.Clear();

            if (SecilenOzellikListesiId != null && SecilenOzellikListesiId.Count > 0)
            {
                for (int i = 0; i < SecilenOzellikListesiId.Count; i++)
                {
                    // Eğer imleci seçmemiş, 'Bu özellik yok' demişse o satırı kaydetme
                    if (SecilenDeger != null && SecilenDeger.Count > i && SecilenDeger[i] > 0)
                    {
                        mevcutUrun.Ozellikler.Add(new UrunOzellik
                        {
                            OzellikListesiId = SecilenOzellikListesiId[i],
                            Deger = "ISLETILDI" // Standart belirteç
                        });
                    }
                }
            }

            // --- Kategoriler Update ---
            mevcutUrun.UrunKategoriOzellikler.Clear();
            if (Kategoriler != null && Kategoriler.Any())
            {
                foreach (var katId in Kategoriler)
                {
                    var katSecilenIndexler = new List<int>();
                    if (SecilenOzellikListesiId != null && SecilenOzellikListesiId.Count > 0)
                    {
                        for (int i = 0; i < SecilenOzellikListesiId.Count; i++)
                        {
                            if (SecilenDeger != null && SecilenDeger.Count > i && SecilenDeger[i] > 0)
                            {
                                var ozellik = await _context.OzellikListeleri
                                    .Include(o => o.Eleman)
                                    .FirstOrDefaultAsync(o => o.Id == SecilenOzellikListesiId[i]);
                                if (ozellik != null && ozellik.Eleman != null && ozellik.Eleman.OzellikKategoriId == katId)
                                {
                                    katSecilenIndexler.Add(i);
                                }
                            }
                        }
                    }

                    string? secilenOzelliklerJson = null;
                    if (katSecilenIndexler.Any())
                    {
                        var jsonList = new List<int[]>();
                        foreach (var idx in katSecilenIndexler)
                        {
                            jsonList.Add(new int[] { SecilenOzellikListesiId![idx], SecilenDeger![idx] });
                        }
                        secilenOzelliklerJson = System.Text.Json.JsonSerializer.Serialize(jsonList);
                    }

                    mevcutUrun.UrunKategoriOzellikler.Add(new UrunKategoriOzellik
                    {
                        OzellikKategoriId = katId,
                        SecilenOzelliklerJson = secilenOzelliklerJson
                    });
                }
            }

            await _context.SaveChangesAsync();

            var session = await _pricingService.GetOrCreateActivePriceSessionAsync();

            if (session != null)
            {
                // --- FİYAT ARRAY/EXCEL ÜZERİNDEN GELDİ Mİ? ---
                if (updateMevcut)
                {
                    // updateMevcut modundan çekilmiş yeni değerler
                    async Task UpdatePriceInSession(string param, decimal val, string cur, double? kur)
                    {
                        Musteri? musteri = param switch {
                            "Cyrorix Brüt" => await _context.Musteriler.FirstOrDefaultAsync(x => x.Unvan == "Cyrorix Brüt" && x.MusteriTuru == MusteriTuru.Genel) ?? await _context.Musteriler.FirstOrDefaultAsync(x => x.Unvan == "Cyrorix Brüt"),
                            "Cyrorix Net" => await _context.Musteriler.FirstOrDefaultAsync(x => x.Unvan == "Cyrorix Net" && x.MusteriTuru == MusteriTuru.Genel) ?? await _context.Musteriler.FirstOrDefaultAsync(x => x.Unvan == "Cyrorix Net"),
                            "Rc Öz" => await _context.Musteriler.FirstOrDefaultAsync(x => x.Unvan == "Rc Öz" || x.MusteriTuru == MusteriTuru.RcOz),
                            _ => await _context.Musteriler.FirstOrDefaultAsync(m => m.MusteriTuru == MusteriTuru.Cyrorix)
                        };
                        if (musteri == null) return;

                        var hist = await _context.UrunMusteriFiyatGecmisleri.FirstOrDefaultAsync(h => h.UrunId == urun.Id && h.MusteriId == musteri.Id && h.PriceSessionId == session.Id);
                        if (hist != null) { hist.GuncellenenFiyat = val; hist.ParaBirimi = cur; hist.KurDegeri = kur; }
                        else _context.UrunMusteriFiyatGecmisleri.Add(new UrunMusteriFiyatGecmisi { UrunId = urun.Id, MusteriId = musteri.Id, GuncellenenFiyat = val, ParaBirimi = cur, KurDegeri = kur, PriceSessionId = session.Id, SatisTipi = urun.SatisTipi });
                    }

                    if (UsdPricing.HasValue) await UpdatePriceInSession("Cyrorix Brüt", UsdPricing.Value, "USD", fxRate);
                    if (EurPricing.HasValue) await UpdatePriceInSession("Cyrorix Net", EurPricing.Value, "EUR", fxRate);
                    if (TryPricing.HasValue) await UpdatePriceInSession("Rc Öz", TryPricing.Value, "TRY", null);
                    if (RcPricing.HasValue) await UpdatePriceInSession("Rc Öz", RcPricing.Value, "USD(RC)", fxRate);
                }
                else
                {
                    // Formdaki manuel alanlardan alındı
                    decimal inUsd = urun.ManuelFiyatUSD;
                    decimal inEur = urun.ManuelFiyatEUR;
                    decimal inTry = urun.ManuelFiyatTRY;
                    decimal inRc = urun.ManuelFiyatRC;

                    // Session Price Çekme ve Manipülasyon
                    var existingPricesForSession = await _context.UrunMusteriFiyatGecmisleri
                                                                .Where(p => p.UrunId == urun.Id && p.PriceSessionId == session.Id)
                                                                .ToListAsync();

                    Musteri? musteriAntBrut = await _context.Musteriler.FirstOrDefaultAsync(x => x.Unvan == "Cyrorix Brüt" && x.MusteriTuru == MusteriTuru.Genel) 
                                              ?? await _context.Musteriler.FirstOrDefaultAsync(x => x.Unvan == "Cyrorix Brüt");
                    
                    Musteri? musteriAntNet = await _context.Musteriler.FirstOrDefaultAsync(x => x.Unvan == "Cyrorix Net" && x.MusteriTuru == MusteriTuru.Genel) 
                                             ?? await _context.Musteriler.FirstOrDefaultAsync(x => x.Unvan == "Cyrorix Net");
                    
                    Musteri? musteriRcOz = await _context.Musteriler.FirstOrDefaultAsync(x => x.Unvan == "Rc Öz" || x.MusteriTuru == MusteriTuru.RcOz);
                    
                    if (inUsd > 0)
                    {
                        var h = existingPricesForSession.FirstOrDefault(p => p.MusteriId == musteriAntBrut?.Id);
                        if (h != null) { h.GuncellenenFiyat = inUsd; h.ParaBirimi = "USD"; h.KurDegeri = fxRate; }
                        else if (musteriAntBrut != null) _context.UrunMusteriFiyatGecmisleri.Add(new UrunMusteriFiyatGecmisi { UrunId = urun.Id, MusteriId = musteriAntBrut.Id, GuncellenenFiyat = inUsd, ParaBirimi = "USD", KurDegeri = fxRate, PriceSessionId = session.Id, SatisTipi = urun.SatisTipi });
                    }

                    if (inEur > 0)
                    {
                        var h = existingPricesForSession.FirstOrDefault(p => p.MusteriId == musteriAntNet?.Id);
                        if (h != null) { h.GuncellenenFiyat = inEur; h.ParaBirimi = "EUR"; h.KurDegeri = fxRate; }
                        else if (musteriAntNet != null) _context.UrunMusteriFiyatGecmisleri.Add(new UrunMusteriFiyatGecmisi { UrunId = urun.Id, MusteriId = musteriAntNet.Id, GuncellenenFiyat = inEur, ParaBirimi = "EUR", KurDegeri = fxRate, PriceSessionId = session.Id, SatisTipi = urun.SatisTipi });
                    }

                    if (inTry > 0)
                    {
                        var h = existingPricesForSession.FirstOrDefault(p => p.MusteriId == musteriRcOz?.Id);
                        if (h != null) { h.GuncellenenFiyat = inTry; h.ParaBirimi = "TRY"; }
                        else if (musteriRcOz != null) _context.UrunMusteriFiyatGecmisleri.Add(new UrunMusteriFiyatGecmisi { UrunId = urun.Id, MusteriId = musteriRcOz.Id, GuncellenenFiyat = inTry, ParaBirimi = "TRY", PriceSessionId = session.Id, SatisTipi = urun.SatisTipi });
                    }

                    if (inRc > 0)
                    {
                        var h = existingPricesForSession.FirstOrDefault(p => p.MusteriId == musteriRcOz?.Id);
                        if (h != null) { h.GuncellenenFiyat = inRc; h.ParaBirimi = "USD(RC)"; h.KurDegeri = fxRate; }
                        else if (musteriRcOz != null) _context.UrunMusteriFiyatGecmisleri.Add(new UrunMusteriFiyatGecmisi { UrunId = urun.Id, MusteriId = musteriRcOz.Id, GuncellenenFiyat = inRc, ParaBirimi = "USD(RC)", KurDegeri = fxRate, PriceSessionId = session.Id, SatisTipi = urun.SatisTipi });
                    }
                }
            }
            
            await _context.SaveChangesAsync();
            return RedirectToAction(nameof(Index));
        }
    }
}
