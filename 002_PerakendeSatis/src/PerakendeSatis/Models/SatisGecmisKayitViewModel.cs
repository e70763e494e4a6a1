/*
 * One flattened history row; AlisFiyati and Kar are nullable and CihazUrunId, CihazTipi and
 * Tedarikci optional, so one shape holds both till sales and device sales.
 */
namespace PerakendeSatis.Models;

/// <summary>One row of Satis/Liste: a till sale or a device sale (CihazSatisiMi).</summary>
public class SatisGecmisKayitViewModel
{
    public bool CihazSatisiMi { get; set; }
    public int KayitId { get; set; }
    public int? CihazUrunId { get; set; }
    public DateTime Tarih { get; set; }
    public string Kaynak { get; set; } = string.Empty;
    public string UrunBilgisi { get; set; } = string.Empty;
    public string? CihazTipi { get; set; }
    public string? Tedarikci { get; set; }
    public string OdemeTipi { get; set; } = string.Empty;
    public decimal SatisFiyati { get; set; }
    public decimal? AlisFiyati { get; set; }
    public decimal? Kar { get; set; }
}
