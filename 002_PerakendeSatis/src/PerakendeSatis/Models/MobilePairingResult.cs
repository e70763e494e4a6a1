/*
 * Holds the pairing code, its UTC expiry, the center's identity and base addresses, and rate-limit
 * details, with a success flag and message.
 */
using System;

namespace PerakendeSatis.Models;

/// <summary>Answer of the pairing registry for a remote pairing code (start, complete, resolve).</summary>
public class MobilePairingResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? PairCode { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public string? CenterId { get; set; }
    public string? CenterName { get; set; }
    public string? RemoteBaseUrl { get; set; }
    public string? LocalBaseUrl { get; set; }
    public string? Application { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// Throttling comes in two fields, the flag and a nullable wait, so a limited result need not
    /// carry a retry time.
    /// </summary>
    public bool IsRateLimited { get; set; }
    public int? RetryAfterSeconds { get; set; }
}
