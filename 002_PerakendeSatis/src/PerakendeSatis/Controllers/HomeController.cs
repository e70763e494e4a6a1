/*
 * Builds the dashboard. Index fills ViewBag with today's revenue and sale count from non-cancelled
 * Satis records, the product count, the number of products with Stok below 5, the firm name from
 * the first Ayar row, and the six newest active CihazUrunleri that have at least one Stokta stock
 * entry. Privacy renders a plain view, and Error passes a request id to its view.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Data;
using PerakendeSatis.Models;

namespace PerakendeSatis.Controllers
{
    public class HomeController : Controller
    {
        private readonly ILogger<HomeController> _logger;
        private readonly AppDbContext _context;

        public HomeController(ILogger<HomeController> logger, AppDbContext context)
        {
            _logger = logger;
            _context = context;
        }

        public IActionResult Index()
        {
            var bugun = DateTime.Today;

            // Bugünkü ciro
            ViewBag.Ciro = _context.SatisKalemleri
                .Include(x => x.Satis)
                .Where(x => !x.Satis.IptalMi && x.Satis.Tarih.Date == bugun)
                .ToList()
                .Sum(x => x.Toplam);

            // Bugünkü satış
            ViewBag.Satis = _context.Satislar
                .Where(x => !x.IptalMi && x.Tarih.Date == bugun)
                .Count();

            // Toplam ürün
            ViewBag.Urun = _context.Urunler.Count();

            // Kritik stok
            ViewBag.Kritik = _context.Urunler
                .Where(x => x.Stok < 5)
                .Count();

            var ayar = _context.Ayarlar.FirstOrDefault();
            // Falls back to "PerakendeSatis" when no Ayar row exists or its FirmaAdi is null.
            ViewBag.Firma = ayar?.FirmaAdi ?? "PerakendeSatis";
            // AsNoTracking keeps these entities out of the change tracker, since they are only
            // read for display.
            ViewBag.Cihazlar = _context.CihazUrunleri
                .AsNoTracking()
                .Include(x => x.Stoklar)
                .Where(x => x.AktifMi && x.Stoklar.Any(s => s.StokDurumu == CihazStokDurumu.Stokta))
                .OrderByDescending(x => x.OlusturmaTarihi)
                .Take(6)
                .ToList();

            return View();
        }

        public IActionResult Privacy()
        {
            return View();
        }

        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error()
        {
            // Uses the current Activity id when one exists, and the request's TraceIdentifier
            // otherwise.
            return View(new ErrorViewModel
            {
                RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier
            });
        }
    }
}
