/*
 * Plain data classes passed between the client's services and windows. Non-nullable string
 * properties start as empty strings, so readers get "" instead of null unless the JSON sets null
 * explicitly. Nullable properties mark values that a response may leave out.
 */
using System;

namespace PerakendeTakip.Client.Models;

public sealed class BaglantiTalepModel
{
    public string ClientName { get; set; } = string.Empty;

    public string MachineName { get; set; } = string.Empty;

    public string IpAddress { get; set; } = string.Empty;

    public DateTime RequestedAt { get; set; }

    public string Status { get; set; } = string.Empty;

    public string RequestCode { get; set; } = string.Empty;

    public string? AppVersion { get; set; }
}

/// <summary>
/// Its properties are init-only, so a result cannot change after it is created.
/// </summary>
public sealed class BaglantiTalepSonucModel
{
    public bool Basarili { get; init; }

    public bool MerkezCevapVermedi { get; init; }

    public string Mesaj { get; init; } = string.Empty;
}

/// <summary>
/// ServiceRecordService fills this from JSON using web defaults, so property names match camelCase
/// case-insensitively. TeslimTarihi stays null when the JSON has no value for it.
/// </summary>
public sealed class ServiceRecordListItemModel
{
    public int Id { get; set; }

    public string ServisNo { get; set; } = string.Empty;

    public string MusteriAdi { get; set; } = string.Empty;

    public string CihazAdi { get; set; } = string.Empty;

    public string Sikayet { get; set; } = string.Empty;

    public string Durum { get; set; } = string.Empty;

    public DateTime GirisTarihi { get; set; }

    public DateTime? TeslimTarihi { get; set; }
}

/// <summary>
/// ApprovedRole decides whether MainWindowView opens the Servis or the Satis window.
/// SatisClientWindow serializes every property here and serves them to its page.
/// </summary>
public sealed class ClientRuntimeSession
{
    public string ApprovedRole { get; set; } = string.Empty;

    public string RequestCode { get; set; } = string.Empty;

    public string CenterName { get; set; } = string.Empty;

    public string CenterBaseUrl { get; set; } = string.Empty;

    public string StartPageUrl { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public string TerminalCode { get; set; } = string.Empty;
}

/// <summary>
/// This is the form written to disk. It adds MachineName and leaves out StartPageUrl and
/// TerminalCode. ClientSessionProtector computes its tag from all six properties after trimming
/// them, so changing any of them on disk invalidates the saved file.
/// </summary>
public sealed class PersistedClientSession
{
    public string MachineName { get; set; } = string.Empty;

    public string ApprovedRole { get; set; } = string.Empty;

    public string RequestCode { get; set; } = string.Empty;

    public string CenterName { get; set; } = string.Empty;

    public string CenterBaseUrl { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;
}

public sealed class TalepDurumModel
{
    public string RequestCode { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string? ApprovedRole { get; set; }
}

public sealed class MerkezModel
{
    public string SunucuAdi { get; set; } = string.Empty;

    public string BaseUrl { get; set; } = string.Empty;

    public string IpAdres { get; set; } = string.Empty;

    public string Durum { get; set; } = string.Empty;

    public string? Version { get; set; }

    public string? Application { get; set; }
}

/// <summary>
/// PairingRegistryResolveService returns this class. Its failures set only Success=false and
/// Message. A successful result always has RemoteBaseUrl set, with no trailing slash.
/// </summary>
public sealed class PairingResolveResult
{
    public bool Success { get; set; }

    public string? PairCode { get; set; }

    public DateTime? ExpiresAtUtc { get; set; }

    public string? CenterId { get; set; }

    public string? CenterName { get; set; }

    public string? RemoteBaseUrl { get; set; }

    public string? LocalBaseUrl { get; set; }

    public string? Application { get; set; }

    public string? Version { get; set; }

    public string Message { get; set; } = string.Empty;
}
