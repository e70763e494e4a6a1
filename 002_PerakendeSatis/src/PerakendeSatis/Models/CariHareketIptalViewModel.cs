using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;

namespace PerakendeSatis.Models;

/// <summary>Form that cancels a movement; only HareketId and IptalAciklama are posted, the rest is reloaded for display.</summary>
public class CariHareketIptalViewModel
{
    public int CariId { get; set; }
    public int HareketId { get; set; }
    [ValidateNever]
    public string CariAdSoyad { get; set; } = string.Empty;
    public CariIslemTuru IslemTuru { get; set; }
    public decimal Tutar { get; set; }
    public DateTime Tarih { get; set; }
    [ValidateNever]
    public string Aciklama { get; set; } = string.Empty;
    public string? IptalAciklama { get; set; }
}
