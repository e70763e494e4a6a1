/*
 * Movement kinds with display names; the facade counts BakiyeEkleme, CariStokFisiBorc and
 * ServisBorc as debt and OdemeAlma as payment when computing balances, and the other kinds enter
 * neither sum.
 */
using System.ComponentModel.DataAnnotations;

namespace PerakendeSatis.Models;

/// <summary>Kind of a current-account movement.</summary>
public enum CariIslemTuru
{
    [Display(Name = "Borc Ekleme")]
    BakiyeEkleme,
    [Display(Name = "Tahsilat")]
    OdemeAlma,
    [Display(Name = "Cihaz Satisi")]
    CihazSatisi,
    [Display(Name = "Stok Fisi Borc")]
    CariStokFisiBorc,
    [Display(Name = "Servis Borc")]
    ServisBorc,
    [Display(Name = "Para Cikis")]
    ParaCikis,
    [Display(Name = "Cihaz Satis Borc")]
    CihazSatisBorc,
    [Display(Name = "Cihaz Satis Urun Teslim")]
    CihazSatisUrunTeslim
}
