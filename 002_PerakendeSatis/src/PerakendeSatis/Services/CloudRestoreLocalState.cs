using System.Text.Json;

namespace PerakendeSatis.Services;

/// <summary>The cloud-restore choice of this installation, as kept in cloud-restore-state.json in the content root.</summary>
public sealed record LocalRestoreState(
    string InstallationId,
    string? RequestId,
    string? Status,
    bool StartupWaiting,
    bool UploadProtected,
    bool ChoiceHandled,
    bool Fresh,
    string? LastError,
    string? CandidateSha256);

/// <summary>
/// Shared restore state, written to the content root on every change. An installation that starts on a new database is
/// Fresh: it shows the startup restore screen until the user restores or skips, or while a startup restore request waits.
/// </summary>
public sealed class CloudRestoreLocalState
{
    private readonly object _gate = new();
    private readonly string _path;

    public CloudRestoreLocalState(string contentRoot, bool freshDatabase)
    {
        _path = Path.Combine(contentRoot, "cloud-restore-state.json");
        Value = File.Exists(_path)
            ? JsonSerializer.Deserialize<LocalRestoreState>(File.ReadAllText(_path))!
            : new LocalRestoreState(Guid.NewGuid().ToString("N"), null, null, false, false, false, freshDatabase, null, null);
        if (!File.Exists(_path)) Change(s => s);
    }

    public LocalRestoreState Value { get; private set; }

    public bool GateStartup => Value.StartupWaiting || (Value.Fresh && !Value.ChoiceHandled);

    public void Change(Func<LocalRestoreState, LocalRestoreState> update)
    {
        lock (_gate)
        {
            var next = update(Value);
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(next));
            File.Move(temp, _path, true);
            Value = next;
        }
    }
}
