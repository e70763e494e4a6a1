namespace PerakendeSatis.Models;

/// <summary>Cloud backup setting: a folder path or a pending-request marker.</summary>
public class BulutYedekAyari
{
    public int Id { get; set; }
    public string? KlasorYolu { get; set; }
}
