namespace PerakendeSatis.Models;

/// <summary>Body of api/pairing/register-center and api/pairing/heartbeat; all optional, the registry fills blanks.</summary>
public class CenterHeartbeatRequest
{
    public string? CenterId { get; set; }
    public string? CenterName { get; set; }
    public string? RemoteBaseUrl { get; set; }
    public string? LocalBaseUrl { get; set; }
    public string? Application { get; set; }
    public string? Version { get; set; }
}

/// <summary>Body of api/pairing/start: the center asking for a remote pairing code.</summary>
public class StartPairingRequest
{
    public string? CenterId { get; set; }
}

/// <summary>Body of api/pairing/complete: a phone consuming a remote pairing code.</summary>
public class CompletePairingRequest
{
    public string? PairCode { get; set; }
    public string? MobileDeviceFingerprint { get; set; }
    public string? MobileDeviceName { get; set; }
}
