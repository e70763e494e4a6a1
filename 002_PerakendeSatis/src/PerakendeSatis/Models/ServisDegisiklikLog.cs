/*
 * One change entry per field, holding old and new values as text together with the kind of action,
 * a description and when it happened.
 */
using System;

namespace PerakendeSatis.Models;

/// <summary>A field change made to a service after delivery.</summary>
public class ServisDegisiklikLog
{
    public int Id { get; set; }
    public int ServisId { get; set; }
    public Servis Servis { get; set; } = null!;
    public string AlanAdi { get; set; } = string.Empty;
    public string EskiDeger { get; set; } = string.Empty;
    public string YeniDeger { get; set; } = string.Empty;
    public string IslemTipi { get; set; } = string.Empty;
    public string Aciklama { get; set; } = string.Empty;
    public DateTime IslemTarihi { get; set; }
}
