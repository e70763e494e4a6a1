namespace PerakendeSatis.Models;

/// <summary>One of the latest sales on Rapor/Kasa; SatisKaynagi is "Urun", "Servis" or "Cihaz".</summary>
public class KasaSatisOzetViewModel
{
    public int Id { get; set; }
    public DateTime Tarih { get; set; }
    public string SatisKaynagi { get; set; } = string.Empty;
    public string OdemeTipi { get; set; } = string.Empty;
    public string Aciklama { get; set; } = string.Empty;
    public int UrunAdedi { get; set; }
    public decimal Toplam { get; set; }
}
