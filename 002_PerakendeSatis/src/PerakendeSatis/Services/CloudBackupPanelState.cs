namespace PerakendeSatis.Services;

/// <summary>The licence panel's cloud-backup answer: Status None|Pending|Approved|Rejected|Disabled, Enabled only when approved for UserName.</summary>
public sealed class CloudBackupPanelState
{
    public bool Success { get; set; }
    public string Status { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public string UserName { get; set; } = string.Empty;
}
