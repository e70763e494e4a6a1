/*
 * One slip line; CreateCariStockFisAsync merges request lines per product and stores BirimFiyat
 * and Toplam rounded to two decimals, e.g. 3 units at 12.346 store 12.35 and 37.05.
 */
namespace PerakendeSatis.Models;

/// <summary>One product line of a current-account stock slip.</summary>
public class CariStokFisDetay
{
    public int Id { get; set; }
    public int CariStokFisId { get; set; }
    public CariStokFis CariStokFis { get; set; } = null!;
    public int UrunId { get; set; }
    public Urun? Urun { get; set; }
    public int Adet { get; set; }
    public decimal BirimFiyat { get; set; }
    public decimal Toplam { get; set; }
}
