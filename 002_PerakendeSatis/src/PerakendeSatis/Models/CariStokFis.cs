/*
 * Header of a stock slip; CreateCariStockFisAsync saves it first to get its Id, then links the
 * lines and builds the CSF-numbered debt movement from it.
 */
using System;
using System.Collections.Generic;

namespace PerakendeSatis.Models;

/// <summary>A stock slip issued to a current account.</summary>
public class CariStokFis
{
    public int Id { get; set; }
    public int CariId { get; set; }
    public Cari Cari { get; set; } = null!;
    public DateTime Tarih { get; set; }
    public decimal ToplamTutar { get; set; }
    public string Aciklama { get; set; } = string.Empty;
    public List<CariStokFisDetay> Detaylar { get; set; } = new();
}
