using System.ComponentModel.DataAnnotations;

namespace PerakendeSatis.Models;

/// <summary>Stock state of one device.</summary>
public enum CihazStokDurumu
{
    [Display(Name = "Stokta")]
    Stokta,
    [Display(Name = "Satildi")]
    Satildi
}
