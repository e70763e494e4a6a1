/*
 * Record with eleven parameters, every one nullable, including Id and Ucret, so any may be absent.
 */
namespace PerakendeSatis.Models;

public sealed record RemoteSaveServiceRequest(
    int? Id,
    int? CariId,
    string? MusteriAd,
    string? Telefon,
    string? Marka,
    string? Model,
    string? IMEI,
    string? Ariza,
    string? Durum,
    decimal? Ucret,
    string? CihazSifre);
