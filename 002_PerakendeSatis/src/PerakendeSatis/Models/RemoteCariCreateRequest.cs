namespace PerakendeSatis.Models;

/// <summary>A new current account; a blank AdSoyad is refused with its own message.</summary>
public sealed record RemoteCariCreateRequest(
    string? AdSoyad,
    string? Telefon,
    string? Adres,
    string? Not);
