/*
 * Customer account entity with its movement list; no balance is stored here, it is derived by
 * summing non-cancelled Hareketler, as GetCariAccountsAsync and GetCariDetailAsync do.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace PerakendeSatis.Models;

/// <summary>A current account (customer) with its movements.</summary>
public class Cari
{
    public int Id { get; set; }
    [Required]
    public string AdSoyad { get; set; } = string.Empty;
    public string? Telefon { get; set; }
    public string? Adres { get; set; }
    public string? Not { get; set; }
    public bool AktifMi { get; set; }
    public DateTime OlusturmaTarihi { get; set; }
    public List<CariHareket> Hareketler { get; set; } = new();
}
