using System;

namespace PerakendeSatis.Models;

/// <summary>A center PC known to the pairing registry; online until its last heartbeat's expiry.</summary>
public class RegisteredCenterNode
{
    public string CenterId { get; set; } = string.Empty;
    public string CenterName { get; set; } = string.Empty;
    public string RemoteBaseUrl { get; set; } = string.Empty;
    public string? LocalBaseUrl { get; set; }
    public string Application { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public DateTime RegisteredAtUtc { get; set; }
    public DateTime LastHeartbeatUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public bool IsOnline => ExpiresAtUtc > DateTime.UtcNow;
}

/// <summary>A remote pairing code issued for a center, and the phone that consumed it.</summary>
public class PairingSession
{
    public string PairCode { get; set; } = string.Empty;
    public string CenterId { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public bool IsConsumed { get; set; }
    public string? MobileDeviceFingerprint { get; set; }
    public string? MobileDeviceName { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
}
