using System;

namespace PerakendeSatis.Models;

/// <summary>A work item done on a service, with its fee.</summary>
public class ServisIslem
{
    public int Id { get; set; }
    public int ServisId { get; set; }
    public string Aciklama { get; set; } = string.Empty;
    public decimal Ucret { get; set; }
    public DateTime Tarih { get; set; }
}
