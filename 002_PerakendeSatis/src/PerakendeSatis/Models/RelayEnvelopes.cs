using System.Collections.Generic;

namespace PerakendeSatis.Models;

/// <summary>A request a phone or browser sent to the relay, queued for the center PC to replay.</summary>
public class RelayRequestEnvelope
{
    public string RequestId { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public string PathAndQuery { get; set; } = string.Empty;
    public Dictionary<string, string[]> Headers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string? BodyBase64 { get; set; }
}

/// <summary>The center PC's answer to a relayed request.</summary>
public class RelayResponseEnvelope
{
    public string RequestId { get; set; } = string.Empty;
    public int StatusCode { get; set; }
    public string? ContentType { get; set; }
    public Dictionary<string, string[]> Headers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string? BodyBase64 { get; set; }
}
