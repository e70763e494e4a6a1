namespace PerakendeSatis.Models;

/// <summary>One row of the current-account list, with the balance of its non-cancelled movements.</summary>
public class CariListeItemViewModel
{
    public int Id { get; set; }
    public string AdSoyad { get; set; } = string.Empty;
    public string? Telefon { get; set; }
    public bool AktifMi { get; set; }
    public DateTime OlusturmaTarihi { get; set; }
    public decimal GuncelBakiye { get; set; }
}
