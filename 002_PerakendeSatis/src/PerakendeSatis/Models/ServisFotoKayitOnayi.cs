namespace PerakendeSatis.Models;

/// <summary>Confirms that a client's photo draft was saved to a service.</summary>
public class ServisFotoKayitOnayi
{
    public string Id { get; set; } = string.Empty;
    public int ServisId { get; set; }
    public string Ekleyen { get; set; } = string.Empty;
}
