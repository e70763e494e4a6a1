namespace PerakendeSatis.Models;

/// <summary>Confirms that a photo transfer to a service stage was completed.</summary>
public class ServisFotoAktarimOnayi
{
    public string Id { get; set; } = string.Empty;
    public int ServisId { get; set; }
    public string Asama { get; set; } = string.Empty;
}
