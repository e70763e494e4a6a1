/*
 * One ledger line of an account; the facade sums Tutar only over lines whose IptalMi is false,
 * splitting them by IslemTuru into debt and payment.
 */
using System;
using System.Text.Json.Serialization;

namespace PerakendeSatis.Models;

/// <summary>A debt or payment movement on a current account.</summary>
public class CariHareket
{
    public int Id { get; set; }
    public int CariId { get; set; }
    /// <summary>
    /// JsonIgnore keeps the back-reference out of JSON, which would otherwise loop back through
    /// Cari.Hareketler.
    /// </summary>
    [JsonIgnore]
    public Cari Cari { get; set; } = null!;
    public CariIslemTuru IslemTuru { get; set; }
    public decimal Tutar { get; set; }
    public string Aciklama { get; set; } = string.Empty;
    public DateTime Tarih { get; set; }
    public string? EvrakNo { get; set; }
    public bool IptalMi { get; set; }
    public DateTime? IptalTarihi { get; set; }
    public string? IptalAciklama { get; set; }
}
