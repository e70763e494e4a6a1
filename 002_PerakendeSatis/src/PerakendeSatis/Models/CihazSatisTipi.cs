using System.ComponentModel.DataAnnotations;

namespace PerakendeSatis.Models;

/// <summary>Sale type of a device; Belirsiz means not chosen.</summary>
public enum CihazSatisTipi
{
    [Display(Name = "Belirsiz")]
    Belirsiz,
    [Display(Name = "Sifir")]
    Sifir
}
