/*
 * Immutable record of Firma, FaturaNo, a decimal AlisFiyat and an integer Adet.
 */
namespace PerakendeSatis.Models;

public sealed record RemoteAddStockEntryRequest(
    string Firma,
    string FaturaNo,
    decimal AlisFiyat,
    int Adet);
