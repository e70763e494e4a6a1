/*
 * Device model card under which individual units (Stoklar) are stocked and sold; the facade
 * refuses stock additions and sales for cards whose AktifMi is false, and rejects a new card
 * matching an existing one on category, condition and case-insensitive name, brand and model.
 */
using System;
using System.Collections.Generic;

namespace PerakendeSatis.Models;

/// <summary>A device model kept in IMEI stock.</summary>
public class CihazUrun
{
    public int Id { get; set; }
    public string UrunAdi { get; set; } = string.Empty;
    public string Marka { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public CihazKategori Kategori { get; set; }
    public CihazDurumu CihazDurumu { get; set; }
    public decimal SatisFiyati { get; set; }
    public string Aciklama { get; set; } = string.Empty;
    public bool AktifMi { get; set; }
    public DateTime OlusturmaTarihi { get; set; }
    public string? KimdenAlindiAdSoyad { get; set; }
    public string? KimdenAlindiTcNo { get; set; }
    public string? KimdenAlindiTelefonNo { get; set; }
    public List<CihazStok> Stoklar { get; set; } = new();
    public List<CihazSatis> Satislar { get; set; } = new();
}
