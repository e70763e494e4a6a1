/*
 * Plain settings entity; the retail facade reads the first row for the company name and rewrites
 * only FirmaAdi, Telefon, Adres and FisMesaj, leaving the service-lock fields as they were.
 */
using System;

namespace PerakendeSatis.Models;

/// <summary>The single settings row: shop details and the service lock.</summary>
public class Ayar
{
    public int Id { get; set; }
    public string? FirmaAdi { get; set; }
    public string? Telefon { get; set; }
    public string? Adres { get; set; }
    public string? FisMesaj { get; set; }
    public bool ServisKilitAktifMi { get; set; }
    public string? ServisKilitSifreHash { get; set; }
    public string? ServisKilitGuvenlikSorusu { get; set; }
    public string? ServisKilitGuvenlikCevapHash { get; set; }
    public string? ServisKilitKurtarmaKodHash { get; set; }
    public DateTime? ServisKilitOlusturmaTarihi { get; set; }
}
