/*
 * View models for the account analysis page: one page model with account counts, all-time sums,
 * date-range sums and three row lists, plus the two row types those lists hold. They carry data
 * only; the date bounds, FiltreAktif and FilterErrorMessage describe the range the figures were
 * built for, and the lists hold the most indebted accounts, the full status table and the accounts
 * that paid most in the range.
 */
namespace PerakendeSatis.Models;

/// <summary>The current-account analysis page: overall totals, figures of a date range, and per-account rows.</summary>
public class CariAnalizViewModel
{
    public DateTime? BaslangicTarihi { get; set; }
    public DateTime? BitisTarihi { get; set; }
    public bool FiltreAktif { get; set; }
    public string? FilterErrorMessage { get; set; }
    public int ToplamCariSayisi { get; set; }
    public int AktifCariSayisi { get; set; }
    public int PasifCariSayisi { get; set; }
    public decimal ToplamBorc { get; set; }
    public decimal ToplamTahsilat { get; set; }
    public decimal ToplamAcikBakiye { get; set; }
    public decimal DonemselBorcToplami { get; set; }
    public decimal DonemselTahsilatToplami { get; set; }
    public decimal DonemselNetHareket { get; set; }
    public int DonemselOdemeAlinanCariSayisi { get; set; }
    public int DonemselBorcIslemYapilanCariSayisi { get; set; }
    public List<CariAnalizRowViewModel> EnCokBorcluCariler { get; set; } = new();
    public List<CariAnalizRowViewModel> CariDurumTablosu { get; set; } = new();
    public List<CariTahsilatOzetItemViewModel> EnCokOdemeYapanCariler { get; set; } = new();
}

/// <summary>One account's totals, balance and last movement date on the analysis page.</summary>
public class CariAnalizRowViewModel
{
    public int CariId { get; set; }
    public string CariAdi { get; set; } = string.Empty;
    public string? Telefon { get; set; }
    public decimal ToplamBorc { get; set; }
    public decimal ToplamTahsilat { get; set; }
    /// <summary>
    /// Read as debt minus payments, the rule the facade uses for account balances; e.g. 500 owed
    /// and 700 paid gives -200, so negative values are possible.
    /// </summary>
    public decimal GuncelBakiye { get; set; }
    public DateTime? SonIslemTarihi { get; set; }
    public bool AktifMi { get; set; }
}

/// <summary>Payments one account made in the analysed period.</summary>
public class CariTahsilatOzetItemViewModel
{
    public int CariId { get; set; }
    public string CariAdi { get; set; } = string.Empty;
    public decimal TahsilatTutari { get; set; }
}
