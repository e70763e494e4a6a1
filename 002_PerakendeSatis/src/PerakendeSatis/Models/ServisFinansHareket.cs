using System;

namespace PerakendeSatis.Models;

/// <summary>A fee increase or decrease on a service after delivery.</summary>
public class ServisFinansHareket
{
    public int Id { get; set; }
    public int ServisId { get; set; }
    public Servis Servis { get; set; } = null!;
    public DateTime HareketTarihi { get; set; }
    public string HareketTipi { get; set; } = string.Empty;
    public decimal Tutar { get; set; }
    public string Aciklama { get; set; } = string.Empty;
}
