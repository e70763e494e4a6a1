/*
 * Data holder for the expense report page; Donem starts as "gunluk" and both date bounds start as
 * null, while the totals are plain sums filled by whatever builds the page.
 */
namespace PerakendeSatis.Models;

/// <summary>Rapor/Gider: expenses of the chosen period with today's, week's, month's and all-time totals.</summary>
public class GiderRaporViewModel
{
    public List<Gider> Giderler { get; set; } = new();
    public string Donem { get; set; } = "gunluk";
    public DateTime? Baslangic { get; set; }
    public DateTime? Bitis { get; set; }
    public string SeciliDonemBaslik { get; set; } = string.Empty;
    public decimal SeciliDonemGider { get; set; }
    public decimal BugunGider { get; set; }
    public decimal HaftaGider { get; set; }
    public decimal AyGider { get; set; }
    public decimal ToplamGider { get; set; }
    public decimal GunlukCiro { get; set; }
    public decimal GunlukKar { get; set; }
}
