/*
 * Sale line; the facade builds it through ProductPricingService.CreateSaleLine, so the nullable
 * cost and USD fields are whatever that call fills, and the sale's Toplam is summed from these
 * lines' Toplam.
 */
using System.Text.Json.Serialization;

namespace PerakendeSatis.Models;

/// <summary>One line of a sale.</summary>
public class SatisKalem
{
    public int Id { get; set; }
    public int SatisId { get; set; }
    [JsonIgnore]
    public Satis Satis { get; set; } = null!;
    public int UrunId { get; set; }
    public Urun Urun { get; set; } = null!;
    public int Adet { get; set; }
    public decimal Fiyat { get; set; }
    public decimal Toplam { get; set; }
    public decimal? BirimMaliyet { get; set; }
    public decimal? UygulananUsdKur { get; set; }
    public decimal? UsdAlisFiyat { get; set; }
    public decimal? UsdSatisFiyat { get; set; }
    public string? KurTarihi { get; set; }
}
