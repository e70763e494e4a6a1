using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PerakendeSatis.Data;
using PerakendeSatis.Models;

namespace PerakendeSatis.Controllers;

/// <summary>Stock entries from the product list (Urun/Index): records a StokGiris and raises the product's stock.</summary>
public class StokController : Controller
{
    private readonly AppDbContext _context;

    public StokController(AppDbContext context) { _context = context; }

    [HttpPost]
    public async Task<IActionResult> Giris(int urunId, string? firma, string? faturaNo, decimal alisFiyat, int adet)
    {
        if (adet <= 0)
            return BadRequest("Stok adedi sifirdan buyuk olmalidir.");

        var urun = await _context.Urunler.FirstOrDefaultAsync(x => x.Id == urunId);
        if (urun == null) return NotFound();

        urun.Stok += adet;
        if (alisFiyat > 0)
            urun.AlisFiyat = alisFiyat;

        _context.StokGirisleri.Add(new StokGiris
        {
            UrunId = urunId,
            Firma = string.IsNullOrWhiteSpace(firma) ? "-" : firma.Trim(),
            FaturaNo = string.IsNullOrWhiteSpace(faturaNo) ? "-" : faturaNo.Trim(),
            AlisFiyat = alisFiyat,
            Adet = adet,
            Tarih = DateTime.Now
        });

        await _context.SaveChangesAsync();
        return Json(true);
    }

    [HttpGet]
    public async Task<IActionResult> Detay(int id)
    {
        var girisler = await _context.StokGirisleri
            .AsNoTracking()
            .Where(x => x.UrunId == id)
            .OrderByDescending(x => x.Tarih)
            .ToListAsync();

        return Json(girisler.Select(x => new { x.Firma, x.AlisFiyat, x.Adet, x.FaturaNo, Tarih = x.Tarih.ToString("dd.MM.yyyy HH:mm") }));
    }
}
