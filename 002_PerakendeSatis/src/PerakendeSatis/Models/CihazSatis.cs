/*
 * Record of one device sale; SaveDeviceSaleAsync copies the purchase price from the stock unit,
 * rounds the sale price to two decimals and stores Kar as their difference, e.g. sale 10000 with
 * purchase 8500.50 gives Kar 1499.50.
 */
using System;

namespace PerakendeSatis.Models;

/// <summary>The sale of one stocked device.</summary>
public class CihazSatis
{
    public int Id { get; set; }
    public int CihazUrunId { get; set; }
    public CihazUrun? CihazUrun { get; set; }
    public int CihazStokId { get; set; }
    public CihazStok? CihazStok { get; set; }
    /// <summary>
    /// Null unless the sale was tied to an account; with a value, SaveDeviceSaleAsync also writes a
    /// CariHareket for the sale.
    /// </summary>
    public int? CariId { get; set; }
    public Cari? Cari { get; set; }
    public DateTime SatisTarihi { get; set; }
    public decimal SatisFiyati { get; set; }
    public decimal AlisFiyati { get; set; }
    public decimal Kar { get; set; }
    public CihazSatisTipi CihazSatisTipi { get; set; }
    public string OdemeTipi { get; set; } = string.Empty;
    public string SatinAlanAdSoyad { get; set; } = string.Empty;
    public string TelefonNumarasi { get; set; } = string.Empty;
    public string FaturaNumarasi { get; set; } = string.Empty;
    public string CihazSatisNumarasi { get; set; } = string.Empty;
    public string Not { get; set; } = string.Empty;
    public string SatisYapanKullaniciId { get; set; } = string.Empty;
    public bool IptalMi { get; set; }
    public DateTime? IptalTarihi { get; set; }
    public string IptalAciklama { get; set; } = string.Empty;
}
