namespace PerakendeSatis.Models;

/// <summary>
/// A product to add (no Id) or update; a blank Barkod gets a generated one, so Name and Barkod may be blank here.
/// </summary>
public sealed record RemoteSaveProductRequest(int? Id, string? Name, string? Barkod, decimal AlisFiyat, decimal SatisFiyat, int Stok);
