/*
 * Product management over the injected database context: it lists active products with an optional
 * name or barcode filter and a remembered card/table view, shows details, adds incoming stock net
 * of scrap, creates and edits products, and passes deletion to RetailOperationFacade. Create and
 * Edit both fill an empty barcode from MobileApiController.GenerateBarcode and upper-case the name
 * before saving. Every write is saved with SaveChangesAsync before the response is built.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Models;
using PerakendeSatis.Data;
using ClosedXML.Excel;
using PerakendeSatis.Helpers;
using PerakendeSatis.Services;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace PerakendeSatis.Controllers
{
    public class UrunController : Controller
    {
        private readonly AppDbContext _context;

        public UrunController(AppDbContext context)
        {
            _context = context;
        }

        // ================= URUN LISTESI =================
        // ================= URUN LISTESI (READ-ONLY, RAPORLAMA AMAÇLI) =================
        public async Task<IActionResult> Index(string? q, int sayfa = 1, int kartlar = 0)
        {
            // An explicit kartlar=1 stores the card view in a one-year cookie, then redirects
            // without kartlar so the cookie is not rewritten on every refresh.
            if (kartlar == 1) {
                Response.Cookies.Append("urun_gorunum", "ikarge", new CookieOptions { Expires = DateTimeOffset.UtcNow.AddYears(1) });
                return RedirectToAction(nameof(Index), new { q = q, sayfa = sayfa });
            } else if (kartlar == 0 && Request.Query.ContainsKey("kartlar")) {
                Response.Cookies.Append("urun_gorunum", "tablo", new CookieOptions { Expires = DateTimeOffset.UtcNow.AddYears(1) });
                return RedirectToAction(nameof(Index), new { q = q, sayfa = sayfa });
            }

            // Applies only on entry from outside the /Urun pages with an empty query string. With
            // the "ikarge" cookie, the first redirect adds kartlar=1 and the second lands on
            // Index?sayfa=1, whose non-empty query stops further redirects.
            if (Request.Cookies["urun_gorunum"] == "ikarge" && Request.Headers["Referer"].ToString().Contains("/Urun") == false && Request.Query.Count == 0) {
                return RedirectToAction(nameof(Index), new { q = q, sayfa = sayfa, kartlar = 1 });
            } else if (Request.Cookies["urun_gorunum"] == "tablo" && Request.Headers["Referer"].ToString().Contains("/Urun") == false && Request.Query.Count == 0) {
                ViewBag.ForceTable = true;
            }

            // Zero or negative page numbers become 1.
            if (sayfa < 1) sayfa = 1;

            var query = _context.Urunler
                                .Where(u => u.Aktif);
            if (!string.IsNullOrWhiteSpace(q))
            {
                // Name is a substring match and barcode an exact match, e.g. q "KALEM" finds
                // "KIRMIZI KALEM" but a barcode only when it is typed in full.
                query = query.Where(u =>
                    u.Ad.Contains(q) ||
                    u.Barkod == q);
            }
            var urunler = await query.AsSplitQuery().OrderBy(x => x.Id).ToListAsync();

            ViewBag.GuncelKur = "TCMB";
            return View(urunler);
        }

        // ================= URUN DETAY =================
        public IActionResult Details(int id)
        {
            // Inactive products get 404 here, just as missing ones do.
            var urun = _context.Urunler
                                .FirstOrDefault(x => x.Id == id && x.Aktif);

            if (urun == null) return NotFound();

            return View(urun);
        }


        // ================= STOK GELDI (EKRANDAN) =================
        [HttpPost]
        public async Task<IActionResult> StokGeldi(int id, int giren, int iskarta = 0)
        {
            var urun = await _context.Urunler.FindAsync(id);
            if (urun == null) return NotFound();

            // Net amount added, e.g. 10 received with 3 scrap adds 7, while 2 received with 5
            // scrap gives -3 and is rejected before stock changes.
            int uretilen = giren - iskarta;
            if (uretilen < 0) return BadRequest("Iskarta miktari stok artisindan buyuk olamaz.");

            urun.Stok += uretilen;
            await _context.SaveChangesAsync();

            return Ok(new { yeniStok = urun.Stok, message = $"Stok guncellendi: {uretilen} adet eklendi." });
        }

        // ================= ÜRÜN OLUŞTURMA =================
        [HttpGet]
        public IActionResult Create(int? refId)
        {
            var model = new Urun();
            if (refId.HasValue)
            {
                // When the reference product exists, only its purchase and sale prices are copied;
                // an unknown refId leaves an empty model.
                var refUrun = _context.Urunler
                    .FirstOrDefault(u => u.Id == refId.Value);
                
                if (refUrun != null)
                {
                    model = new Urun
                    {
                        Barkod = "", // Kod sıfırlanır
                        Ad = "", // Ad sıfırlanır
                        AlisFiyat = refUrun.AlisFiyat,
                        SatisFiyat = refUrun.SatisFiyat,
                        Stok = 0, // Stok sıfırlanır
                    };
                }
            }

            return View(model);
        }

        [HttpPost]
        public async Task<IActionResult> Create(Urun urun)
        {
            // The barcode is filled before the ModelState check, so a form shown again after
            // failed validation already carries the generated code.
            if (string.IsNullOrWhiteSpace(urun.Barkod))
            {
                urun.Barkod = MobileApiController.GenerateBarcode();
            }

            // A null name becomes an empty string; ToUpper without arguments uses the current
            // culture.
            urun.Ad = urun.Ad?.ToUpper() ?? "";

            // Kaydet
            if (ModelState.IsValid)
            {
                _context.Urunler.Add(urun);
                await _context.SaveChangesAsync();

                return RedirectToAction(nameof(Index));
            }

            return View(urun);
        }


        // ================= ÜRÜN DÜZENLE =================
        [HttpGet]
        public IActionResult Edit(int id)
        {
            var urun = _context.Urunler
                                .FirstOrDefault(x => x.Id == id);
            if (urun == null) return NotFound();

            return View(urun);
        }

        [HttpPost]
        public async Task<IActionResult> Edit(Urun urun)
        {
            if (string.IsNullOrWhiteSpace(urun.Barkod))
                urun.Barkod = MobileApiController.GenerateBarcode();

            // The tracked entity is loaded and only the fields below are overwritten; Aktif and
            // any other columns keep their stored values.
            var mevcutUrun = await _context.Urunler
                                            .FirstOrDefaultAsync(u => u.Id == urun.Id);

            if (mevcutUrun == null)
                return NotFound();

            // --- MEVCUT ÜRÜN GÜNCELLEME ---
            mevcutUrun.Ad = urun.Ad?.ToUpper() ?? "";
            mevcutUrun.AlisFiyat = urun.AlisFiyat;
            mevcutUrun.SatisFiyat = urun.SatisFiyat;
            mevcutUrun.Barkod = urun.Barkod;
            // Stock is replaced with the submitted value, not adjusted like in StokGeldi.
            mevcutUrun.Stok = urun.Stok;
            mevcutUrun.FiyatParaBirimi = urun.FiyatParaBirimi;
            mevcutUrun.UsdAlisFiyat = urun.UsdAlisFiyat;
            mevcutUrun.UsdSatisFiyat = urun.UsdSatisFiyat;

            await _context.SaveChangesAsync();
            return RedirectToAction(nameof(Index));
        }

        // ================= ÜRÜN SİL =================
        // Satışta, stok girişinde veya cari fişte kullanılan ürün silinmez, pasife alınır (mobil API ile aynı kural).
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Delete(int id, [FromServices] RetailOperationFacade facade)
        {
            // Existence is checked without the Aktif filter, so already inactive products still
            // reach the facade; its result goes to TempData["ok"] for the page shown after the
            // redirect.
            if (!await _context.Urunler.AnyAsync(x => x.Id == id)) return NotFound();
            TempData["ok"] = await facade.DeleteProductAsync(id, HttpContext.RequestAborted);
            return RedirectToAction(nameof(Index));
        }
    }
}
