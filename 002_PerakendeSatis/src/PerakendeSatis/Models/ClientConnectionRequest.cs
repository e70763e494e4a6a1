namespace PerakendeSatis.Models;

/// <summary>A LAN client's connection request as posted to api/client/request.</summary>
public class ClientConnectionRequest
{
    public string? RequestCode { get; set; }
    public string? ClientName { get; set; }
    public string? MachineName { get; set; }
    public string? IpAddress { get; set; }
    public DateTime RequestedAt { get; set; }
    public string? Status { get; set; }
    public string? AppVersion { get; set; }
}
