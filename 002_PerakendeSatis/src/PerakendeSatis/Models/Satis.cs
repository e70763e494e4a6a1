/*
 * Sale header; for till sales Toplam is the sum of the line totals, while a service delivery
 * stores a Satis with Kaynak "Servis", its ServisId and no lines. Cancelling sets IptalMi and its
 * date instead of deleting.
 */
using System;
using System.Collections.Generic;

namespace PerakendeSatis.Models;

/// <summary>A till or service-delivery sale with its lines.</summary>
public class Satis
{
    public int Id { get; set; }
    public DateTime Tarih { get; set; }
    public string OdemeTipi { get; set; } = string.Empty;
    public decimal Toplam { get; set; }
    public string? Kaynak { get; set; }
    public int? ServisId { get; set; }
    public bool IptalMi { get; set; }
    public DateTime? IptalTarihi { get; set; }
    public string IptalAciklama { get; set; } = string.Empty;
    public List<SatisKalem> Kalemler { get; set; } = new();
}
