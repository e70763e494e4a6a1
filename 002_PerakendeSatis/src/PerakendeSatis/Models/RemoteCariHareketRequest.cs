namespace PerakendeSatis.Models;

/// <summary>A balance entry or a payment on a current account; a blank Aciklama is refused with its own message.</summary>
public sealed record RemoteCariHareketRequest(
    decimal Tutar,
    string? Aciklama,
    string? EvrakNo);
