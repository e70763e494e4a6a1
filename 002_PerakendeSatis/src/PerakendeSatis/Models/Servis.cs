/*
 * Repair job record; ToplamUcret is recomputed as the sum of the Islemler fees when the facade
 * lists, saves, extends or delivers a job, and Cihaz is Marka and Model joined by a space.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace PerakendeSatis.Models;

/// <summary>A repair service record.</summary>
public class Servis
{
    public int Id { get; set; }
    public int? CariId { get; set; }
    public Cari? Cari { get; set; }
    public string MusteriAd { get; set; } = string.Empty;
    public string Telefon { get; set; } = string.Empty;
    public string Cihaz { get; set; } = string.Empty;
    public string Marka { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string IMEI { get; set; } = string.Empty;
    public string Ariza { get; set; } = string.Empty;
    public string Durum { get; set; } = string.Empty;
    /// <summary>
    /// Stored as given; it does not enter ToplamUcret.
    /// </summary>
    public decimal? Ucret { get; set; }
    public decimal ToplamUcret { get; set; }
    public DateTime GirisTarihi { get; set; }
    public DateTime? TeslimTarihi { get; set; }
    public string? TeslimTipi { get; set; }
    public string? TeslimAlanAdSoyad { get; set; }
    public string? TeslimOdemeTipi { get; set; }
    public bool TeslimSonrasiIslemAcik { get; set; }
    public string? CihazSifre { get; set; }
    /// <summary>
    /// NotMapped keeps CihazYaziSifre out of the database; only CihazSifre is persisted.
    /// </summary>
    [NotMapped]
    public string? CihazYaziSifre { get; set; }
    public List<ServisIslem> Islemler { get; set; } = new();
}
