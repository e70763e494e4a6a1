using System.ComponentModel.DataAnnotations;

namespace PerakendeSatis.Models;

/// <summary>Category of a device model.</summary>
public enum CihazKategori
{
    [Display(Name = "Cep Telefonu")]
    CepTelefonu
}
