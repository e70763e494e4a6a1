using System.Collections.Concurrent;

namespace PerakendeSatis.Services;

/// <summary>
/// Service photos through the relay: which paths carry them, and a per-center gate so photo transfers wait their
/// turn (one upload and two downloads at a time) instead of crowding out the center's other relayed requests.
/// </summary>
public sealed class RelayPhotoTrafficService
{
    private static readonly TimeSpan WaitLimit = TimeSpan.FromSeconds(10);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True for the Servis photo actions (Fotograf, Fotograflar, FotografEkle, FotografSil, FotografKayitOnayi), with or without a leading slash.</summary>
    public static bool IsPhoto(string? path)
        => (path ?? string.Empty).Split('?')[0].TrimStart('/').StartsWith("Servis/Fotograf", StringComparison.OrdinalIgnoreCase);

    /// <summary>A lease to dispose after the transfer, or null when no turn came within the wait limit.</summary>
    public async Task<IDisposable?> EnterAsync(string centerId, bool upload, CancellationToken cancellationToken)
    {
        var gate = _gates.GetOrAdd($"{centerId.Trim()}|{(upload ? "upload" : "download")}", _ => new SemaphoreSlim(upload ? 1 : 2));
        return await gate.WaitAsync(WaitLimit, cancellationToken) ? new Lease(gate) : null;
    }

    private sealed class Lease(SemaphoreSlim gate) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
                gate.Release();
        }
    }
}
