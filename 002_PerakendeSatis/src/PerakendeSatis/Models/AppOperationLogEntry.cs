using System;

namespace PerakendeSatis.Models;

/// <summary>One line of the daily operation log file (written as camelCase JSON).</summary>
public class AppOperationLogEntry
{
    public DateTime Timestamp { get; set; }
    public string Method { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string? QueryString { get; set; }
    public int StatusCode { get; set; }
    public long DurationMs { get; set; }
    public string? IpAddress { get; set; }
    public string? Endpoint { get; set; }
    public string? Details { get; set; }
}
