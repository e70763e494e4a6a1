/*
 * JSON endpoints for a product's stock entries. Giris records an entry through
 * RetailOperationFacade and answers true, or 400 with the message when the facade throws
 * InvalidOperationException. Detay returns the product's entries with each date formatted as
 * day.month.year hours:minutes.
 */
using Microsoft.AspNetCore.Mvc;
using PerakendeSatis.Models;
using PerakendeSatis.Services;

namespace PerakendeSatis.Controllers;

/// <summary>Stock entries from the product list (Urun/Index), by the same rules as the mobile API's stock entry.</summary>
public class StokController : Controller
{
    private readonly RetailOperationFacade _facade;

    public StokController(RetailOperationFacade facade) { _facade = facade; }

    [HttpPost]
    public async Task<IActionResult> Giris(int urunId, string? firma, string? faturaNo, decimal alisFiyat, int adet)
    {
        try
        {
            // A missing firm or invoice number is passed as an empty string, and the call is
            // cancelled when the client disconnects.
            await _facade.AddStockEntryAsync(urunId, new RemoteAddStockEntryRequest(firma ?? "", faturaNo ?? "", alisFiyat, adet), HttpContext.RequestAborted);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }

        return Json(true);
    }

    [HttpGet]
    public async Task<IActionResult> Detay(int id)
    {
        var girisler = await _facade.GetStockEntriesAsync(id, HttpContext.RequestAborted);
        return Json(girisler.Select(x => new { x.Firma, x.AlisFiyat, x.Adet, x.FaturaNo, Tarih = x.Tarih.ToString("dd.MM.yyyy HH:mm") }));
    }
}
