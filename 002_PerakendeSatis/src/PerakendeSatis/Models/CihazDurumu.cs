using System.ComponentModel.DataAnnotations;

namespace PerakendeSatis.Models;

/// <summary>Condition of a device model.</summary>
public enum CihazDurumu
{
    [Display(Name = "Sifir")]
    Sifir
}
