/*
 * One stocked device unit; IMEI1 is kept as 15 digits after non-digits are stripped, and IMEI1,
 * IMEI2 and SeriNo are checked for uniqueness across all units before a new one is saved.
 */
using System;
using System.Collections.Generic;

namespace PerakendeSatis.Models;

/// <summary>One physical device (by IMEI) in stock.</summary>
public class CihazStok
{
    public int Id { get; set; }
    public int CihazUrunId { get; set; }
    public CihazUrun CihazUrun { get; set; } = null!;
    public string IMEI1 { get; set; } = string.Empty;
    public string? IMEI2 { get; set; }
    public string? SeriNo { get; set; }
    public decimal AlisFiyati { get; set; }
    public string Tedarikci { get; set; } = string.Empty;
    public CihazSatisTipi CihazSatisTipi { get; set; }
    public string Barkod { get; set; } = string.Empty;
    public string RafKodu { get; set; } = string.Empty;
    public string Not { get; set; } = string.Empty;
    /// <summary>
    /// Set to Satildi along with SatisTarihi when SaveDeviceSaleAsync sells the unit; only Stokta
    /// units are offered for sale.
    /// </summary>
    public CihazStokDurumu StokDurumu { get; set; }
    public DateTime GirisTarihi { get; set; }
    public DateTime? SatisTarihi { get; set; }
    public List<CihazSatis> Satislar { get; set; } = new();
}
