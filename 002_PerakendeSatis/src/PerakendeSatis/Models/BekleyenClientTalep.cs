/*
 * Plain data holder for one client connection request: who asked (ClientName, MachineName,
 * IpAddress), when, under which RequestCode and app version, plus the Status string and optional
 * ApprovedRole recorded for it.
 */
using System;

namespace PerakendeSatis.Models;

/// <summary>A LAN client's connection request awaiting approval.</summary>
public class BekleyenClientTalep
{
    public int Id { get; set; }
    public string RequestCode { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public DateTime RequestedAt { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? ApprovedRole { get; set; }
    public string? AppVersion { get; set; }
}
