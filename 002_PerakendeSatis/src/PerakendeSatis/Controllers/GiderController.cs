/*
 * Records shop expenses. Index lists every Gider newest first, together with today's entries and
 * their total. Create validates the posted form and saves a Gider stamped with the current time,
 * and Delete removes one by id. The create form's category list merges a fixed default set with
 * the categories already stored, and the value __yeni__ switches to the free-text YeniKategori
 * field. TryParseTutar reads amounts in Turkish or invariant number formats, with optional
 * currency text.
 */
using Microsoft.AspNetCore.Mvc;
using PerakendeSatis.Data;
using PerakendeSatis.Models;

namespace PerakendeSatis.Controllers
{
    public class GiderController : Controller
    {
        private readonly AppDbContext _context;

        public GiderController(AppDbContext context)
        {
            _context = context;
        }

        public IActionResult Index()
        {
            // DateTime.Today is midnight, so Tarih >= bugun matches every entry since the start of
            // today, including any dated later.
            var bugun = DateTime.Today;
            var bugunkuGiderler = _context.Giderler
                .Where(x => x.Tarih >= bugun)
                .ToList();

            var tumGiderler = _context.Giderler.OrderByDescending(x => x.Tarih).ToList();

            // Summed in memory over the list already loaded, so no second query runs.
            ViewBag.BugunToplam = bugunkuGiderler.Sum(x => x.Tutar);
            ViewBag.BugunListe = bugunkuGiderler;

            return View(tumGiderler);
        }

        public IActionResult Create()
        {
            return View(BuildCreateViewModel());
        }

        [HttpPost]
        public IActionResult Create(GiderCreateViewModel model)
        {
            // Null fields become empty strings, so the later Trim and IsNullOrWhiteSpace calls
            // never see null.
            model.Kategori = (model.Kategori ?? string.Empty).Trim();
            model.YeniKategori = (model.YeniKategori ?? string.Empty).Trim();
            model.Aciklama = (model.Aciklama ?? string.Empty).Trim();

            var secilen = ResolveKategori(model);
            if (string.IsNullOrWhiteSpace(secilen))
            {
                ModelState.AddModelError(nameof(model.Kategori), "Kategori seciniz.");
            }

            if (!TryParseTutar(model.TutarInput, out var tutar))
            {
                ModelState.AddModelError(nameof(model.TutarInput), "Tutari ornek olarak 200,50 veya 200,50 TL seklinde giriniz.");
            }

            // The category options must be rebuilt before the form is shown again, because the
            // view lists them from the model.
            if (!ModelState.IsValid)
            {
                model.Kategoriler = GetKategoriOptions();
                return View(model);
            }

            // A blank description is stored as a single dash.
            if (string.IsNullOrWhiteSpace(model.Aciklama))
            {
                model.Aciklama = "-";
            }

            var gider = new Gider
            {
                Kategori = secilen!,
                Aciklama = model.Aciklama.Trim(),
                Tutar = tutar,
                Tarih = DateTime.Now
            };

            _context.Giderler.Add(gider);
            _context.SaveChanges();

            return RedirectToAction("Index");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Delete(int id)
        {
            // An unknown id is ignored, and the action still redirects to Index.
            var gider = _context.Giderler.Find(id);
            if (gider != null)
            {
                _context.Giderler.Remove(gider);
                _context.SaveChanges();
            }

            return RedirectToAction("Index");
        }

        private GiderCreateViewModel BuildCreateViewModel()
        {
            return new GiderCreateViewModel
            {
                Kategori = "Diger",
                Kategoriler = GetKategoriOptions()
            };
        }

        private List<string> GetKategoriOptions()
        {
            var varsayilanlar = new[] { "Kira", "Elektrik", "Personel", "Kargo", "Malzeme", "Diger" };
            // ToList pulls the raw categories into memory, so Trim and the second blank filter run
            // in C# rather than in the query.
            var mevcutlar = _context.Giderler
                .Select(x => x.Kategori)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList()
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x));

            // The case-insensitive Distinct keeps the first spelling it sees, so a stored "kira"
            // collapses into the default "Kira".
            return varsayilanlar
                .Concat(mevcutlar)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x)
                .ToList();
        }

        private static string? ResolveKategori(GiderCreateViewModel model)
        {
            // Choosing __yeni__ uses YeniKategori instead. Blank text in either path yields null,
            // which Create reports as a missing category.
            if (string.Equals(model.Kategori, "__yeni__", StringComparison.OrdinalIgnoreCase))
            {
                return string.IsNullOrWhiteSpace(model.YeniKategori) ? null : model.YeniKategori.Trim();
            }

            return string.IsNullOrWhiteSpace(model.Kategori) ? null : model.Kategori.Trim();
        }

        private static bool TryParseTutar(string? input, out decimal tutar)
        {
            tutar = 0m;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            // Removes ₺, TL and TRY in any letter case; for example, "200,50 TL" becomes "200,50".
            var normalized = input.Trim()
                .Replace("₺", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("TL", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("TRY", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim();

            var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

            // A dot followed by one or two final digits is a decimal point, never a Turkish thousands separator.
            if (!System.Text.RegularExpressions.Regex.IsMatch(normalized, @"\.\d{1,2}$") &&
                decimal.TryParse(normalized, System.Globalization.NumberStyles.Number | System.Globalization.NumberStyles.AllowCurrencySymbol, tr, out tutar))
            {
                return true;
            }

            // The invariant parse handles the dotted decimals skipped above, so "12.50" gives
            // 12.50. It also reads "1,250.75" as 1250.75.
            if (decimal.TryParse(normalized, System.Globalization.NumberStyles.Number | System.Globalization.NumberStyles.AllowCurrencySymbol, System.Globalization.CultureInfo.InvariantCulture, out tutar))
            {
                return true;
            }

            // As a last resort, only digits, commas, dots and minus signs are kept, and the
            // rightmost comma or dot is treated as the decimal point.
            var cleaned = new string(normalized.Where(c => char.IsDigit(c) || c == ',' || c == '.' || c == '-').ToArray());
            if (string.IsNullOrWhiteSpace(cleaned))
            {
                return false;
            }

            // Example: "1.250,5x" fails both parses. It cleans to "1.250,5", the last separator is
            // the comma, the integer part becomes "1250", and the result is 1250.5.
            var lastComma = cleaned.LastIndexOf(',');
            var lastDot = cleaned.LastIndexOf('.');
            var ayirici = Math.Max(lastComma, lastDot);

            if (ayirici >= 0)
            {
                var tamKisim = new string(cleaned.Substring(0, ayirici).Where(c => char.IsDigit(c) || c == '-').ToArray());
                var ondalik = new string(cleaned.Substring(ayirici + 1).Where(char.IsDigit).ToArray());
                // When nothing follows the separator, as in "200,", only the integer part is
                // parsed.
                cleaned = string.IsNullOrEmpty(ondalik) ? tamKisim : $"{tamKisim}.{ondalik}";
            }
            else
            {
                // With no separator at all, only digits and minus signs are kept.
                cleaned = new string(cleaned.Where(c => char.IsDigit(c) || c == '-').ToArray());
            }

            return decimal.TryParse(cleaned, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out tutar);
        }
    }
}
