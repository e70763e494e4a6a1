namespace PerakendeSatis.Models;

/// <summary>A phone asking to pair with a pairing code (api/mobile/pair and api/remote/pair).</summary>
public sealed record RemotePairDeviceRequest(
    string PairingCode,
    string DeviceFingerprint,
    string DeviceName,
    string AppId);
