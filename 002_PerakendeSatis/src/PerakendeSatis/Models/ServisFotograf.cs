using System;

namespace PerakendeSatis.Models;

/// <summary>A photo stored for a service at intake (Kabul) or completion (Bitis).</summary>
public class ServisFotograf
{
    public int Id { get; set; }
    public int ServisId { get; set; }
    public string Asama { get; set; } = string.Empty;
    public string DosyaAdi { get; set; } = string.Empty;
    public string Ekleyen { get; set; } = string.Empty;
    public DateTime Tarih { get; set; } = DateTime.Now;
}
