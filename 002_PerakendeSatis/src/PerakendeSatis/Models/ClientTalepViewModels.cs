namespace PerakendeSatis.Models;

/// <summary>The client request list with its filter ("bekleyen" or "tum").</summary>
public class BekleyenClientTalepListeViewModel
{
    public string Filter { get; set; } = "bekleyen";
    public List<BekleyenClientTalep> Kayitlar { get; set; } = new();
}

/// <summary>One client request shown for approval or a role change.</summary>
public class ClientTalepOnayViewModel
{
    public int Id { get; set; }
    public string RequestCode { get; set; } = string.Empty;
    public string ClientName { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public DateTime RequestedAt { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? AppVersion { get; set; }
    public string? ApprovedRole { get; set; }
}
