/*
 * Data holder for the sales history page: raw sales, merged rows, the active filters with
 * SatisKaynagi defaulting to "Tumu", supplier choices for the filter list, and the count and
 * turnover of the result.
 */
namespace PerakendeSatis.Models;

/// <summary>Satis/Liste: product and device sales with the filters that chose them.</summary>
public class SatisGecmisViewModel
{
    public List<Satis> Satislar { get; set; } = new();
    public List<SatisGecmisKayitViewModel> Kayitlar { get; set; } = new();
    public DateTime? Baslangic { get; set; }
    public DateTime? Bitis { get; set; }
    public string SatisKaynagi { get; set; } = "Tumu";
    public CihazSatisTipi? CihazSatisTipi { get; set; }
    public string? Tedarikci { get; set; }
    public string? ImeiArama { get; set; }
    public List<string> TedarikciSecenekleri { get; set; } = new();
    public int KayitSayisi { get; set; }
    public decimal ToplamCiro { get; set; }
    public string SeciliDonemBaslik { get; set; } = string.Empty;
}
