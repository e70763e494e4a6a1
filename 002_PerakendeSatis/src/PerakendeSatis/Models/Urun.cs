/*
 * Till product; a new Urun is active by default, Stok must cover the quantity sold, and BayiFiyati
 * is the fallback unit price for account stock slips.
 */
namespace PerakendeSatis.Models;

/// <summary>A product sold at the till.</summary>
public class Urun
{
    public int Id { get; set; }
    public string Ad { get; set; } = string.Empty;
    public string? Barkod { get; set; }
    public decimal AlisFiyat { get; set; }
    public decimal SatisFiyat { get; set; }
    public int Stok { get; set; }
    public bool Aktif { get; set; } = true;
    public decimal? BayiFiyati { get; set; }
    public string? FiyatParaBirimi { get; set; }
    public decimal? UsdAlisFiyat { get; set; }
    public decimal? UsdSatisFiyat { get; set; }
}
