/*
 * Data for one account's detail page; GetCariDetailAsync fills it with all movements newest first,
 * copies the overall totals into the Filterli fields, sets FiltreGirildi false and
 * GecerliFiltreUygulandi true, and leaves StokFisleri empty.
 */
namespace PerakendeSatis.Models;

/// <summary>A current account with its totals, filtered movements, stock slips and service records (details page and PDF).</summary>
public class CariDetayViewModel
{
    /// <summary>
    /// Starts as an empty Cari rather than null.
    /// </summary>
    public Cari Cari { get; set; } = new();
    public List<CariHareket> Hareketler { get; set; } = new();
    public decimal ToplamBorc { get; set; }
    public decimal ToplamTahsilat { get; set; }
    public decimal GuncelBakiye { get; set; }
    public DateTime? BaslangicTarihi { get; set; }
    public DateTime? BitisTarihi { get; set; }
    public CariIslemTuru? SeciliIslemTuru { get; set; }
    public decimal FilterliToplamBorc { get; set; }
    public decimal FilterliToplamTahsilat { get; set; }
    public decimal FilterliNetHareket { get; set; }
    public bool FiltreGirildi { get; set; }
    public bool GecerliFiltreUygulandi { get; set; }
    public string? FilterErrorMessage { get; set; }
    public List<CariStokFis> StokFisleri { get; set; } = new();
    public List<Servis> ServisKayitlari { get; set; } = new();
}
