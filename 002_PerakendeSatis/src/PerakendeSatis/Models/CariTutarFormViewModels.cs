using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;

namespace PerakendeSatis.Models;

/// <summary>Form of a debt entry on a current account; the name and phone are shown only and reloaded on POST.</summary>
public class CariBakiyeEkleViewModel
{
    public int CariId { get; set; }
    [ValidateNever]
    public string CariAdSoyad { get; set; } = string.Empty;
    public string? CariTelefon { get; set; }
    [Required(ErrorMessage = "Tutar girilmelidir.")]
    public decimal? Tutar { get; set; }
    public string? Aciklama { get; set; }
    public string? EvrakNo { get; set; }
}

/// <summary>Form of a payment taken on a current account; the same fields as a debt entry.</summary>
public class CariOdemeAlViewModel : CariBakiyeEkleViewModel
{
}
