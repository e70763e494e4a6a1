using System;

namespace PerakendeSatis.Models;

/// <summary>Options of the center's pairing-registry client (configuration section "PairingRegistry"); off unless IsEnabled.</summary>
public class PairingRegistrySettings
{
    public bool IsEnabled { get; set; }
    public string RegistryBaseUrl { get; set; } = string.Empty;
    public string CenterId { get; set; } = string.Empty;
    public string CenterName { get; set; } = string.Empty;
    public string LocalApiBaseUrl { get; set; } = string.Empty;
    public int HeartbeatIntervalSeconds { get; set; }
}

/// <summary>What the pairing-registry client last saw: settings in force, registration and heartbeat times, last error.</summary>
public class PairingRegistryClientStatus
{
    public bool IsEnabled { get; set; }
    public bool IsRegistered { get; set; }
    public string CenterId { get; set; } = string.Empty;
    public string CenterName { get; set; } = string.Empty;
    public string LocalApiBaseUrl { get; set; } = string.Empty;
    public string RegistryBaseUrl { get; set; } = string.Empty;
    public DateTime? LastRegisterAtUtc { get; set; }
    public DateTime? LastHeartbeatAtUtc { get; set; }
    public string? LastError { get; set; }
}
