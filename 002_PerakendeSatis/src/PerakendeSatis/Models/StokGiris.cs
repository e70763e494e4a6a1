/*
 * Receipt row; AddStockEntryAsync writes one per intake, storing "-" for a blank Firma or
 * FaturaNo.
 */
using System;

namespace PerakendeSatis.Models;

/// <summary>A stock receipt for a product.</summary>
public class StokGiris
{
    public int Id { get; set; }
    public int UrunId { get; set; }
    public string Firma { get; set; } = string.Empty;
    public string FaturaNo { get; set; } = string.Empty;
    public decimal AlisFiyat { get; set; }
    public int Adet { get; set; }
    public DateTime Tarih { get; set; }
}
