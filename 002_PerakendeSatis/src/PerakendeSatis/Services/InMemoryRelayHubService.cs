/*
 * Relays requests to central PCs that fetch them by long polling: EnqueueAsync queues a request
 * for a center and waits for its response, WaitForNextAsync hands the center its next queued
 * request, and Complete delivers the center's response to the waiting caller. Each center has two
 * lists, with non-photo requests served before photo requests. One lock guards all shared state,
 * and capacity limits turn excess requests into 429 responses.
 */
using PerakendeSatis.Models;
using System.Collections.Concurrent;
using System.Text.Json;

namespace PerakendeSatis.Services;

public sealed class InMemoryRelayHubService
{
    private readonly object _gate = new();
    private readonly Dictionary<string, CenterQueue> _queues = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.OrdinalIgnoreCase);
    private long _bodyCharacters;
    /// <summary>
    /// Limits: 256 outstanding requests overall, 64 not yet fetched per center, and 16 Mi base64
    /// characters of request bodies in total.
    /// </summary>
    private const int MaxPending = 256, MaxPerCenter = 64;
    private const long MaxBodyCharacters = 16 * 1024 * 1024;
    /// <summary>
    /// Available is completed when work is queued and replaced by a fresh signal once both lists
    /// are empty, so pollers block only when there is nothing to take.
    /// </summary>
    private sealed class CenterQueue { public int Count => Normal.Count + Photos.Count; public LinkedList<Pending> Normal { get; } = new(); public LinkedList<Pending> Photos { get; } = new(); public TaskCompletionSource<bool> Available { get; set; } = NewSignal(); }
    private sealed class Pending { public Pending(RelayRequestEnvelope request, CenterQueue queue) { Request = request; Queue = queue; Completion = new(TaskCreationOptions.RunContinuationsAsynchronously); } public RelayRequestEnvelope Request { get; } public CenterQueue Queue { get; } public LinkedListNode<Pending>? Node { get; set; } public TaskCompletionSource<RelayResponseEnvelope> Completion { get; } }

    public async Task<RelayResponseEnvelope> EnqueueAsync(string centerId, RelayRequestEnvelope request, CancellationToken token)
    {
        Pending pending;
        lock (_gate)
        {
            var queue = GetQueue(centerId);
            var bodyLength = request.BodyBase64?.Length ?? 0;
            // A request that would pass any limit is answered with 429 at once and never queued.
            if (_pending.Count >= MaxPending || queue.Count >= MaxPerCenter || _bodyCharacters + bodyLength > MaxBodyCharacters)
                return Error(request.RequestId, 429, "Relay yogun; islem yeniden denenebilir.");
            pending = new Pending(request, queue);
            // Only the path, without its query, decides whether the request goes to the photo
            // list.
            var path = request.PathAndQuery.Split('?')[0];
            pending.Node = (RelayPhotoTrafficService.IsPhoto(path) ? queue.Photos : queue.Normal).AddLast(pending);
            _pending.Add(request.RequestId, pending);
            _bodyCharacters += bodyLength;
            queue.Available.TrySetResult(true);
        }
        // Whatever the outcome, the finally block removes the request from _pending, returns its
        // body budget, unlinks it if no center has taken it yet, and resets the signal if that
        // leaves the queue empty.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        // Waits at most 60 seconds; a timeout becomes a 504, while cancellation through the
        // caller's own token propagates.
        try { return await pending.Completion.Task.WaitAsync(timeout.Token); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return Error(request.RequestId, 504, "Merkez PC relay cevabi zamaninda donmedi."); }
        finally { lock (_gate) { _pending.Remove(request.RequestId); _bodyCharacters -= request.BodyBase64?.Length ?? 0; if (pending.Node?.List is not null) pending.Node.List.Remove(pending.Node); if (pending.Queue.Count == 0 && pending.Queue.Available.Task.IsCompleted) pending.Queue.Available = NewSignal(); } }
    }

    public async Task<RelayRequestEnvelope?> WaitForNextAsync(string centerId, CancellationToken token)
    {
        // A poll that finds nothing within 25 seconds in total returns null; cancellation through
        // the caller's token propagates.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(25));
        try
        {
            while (true)
            {
                Task waitTask;
                lock (_gate)
                {
                    var queue = GetQueue(centerId);
                    var list = queue.Normal.Count > 0 ? queue.Normal : queue.Photos;
                    // The taken request leaves its list but stays in _pending until it is answered
                    // or its sender times out.
                    if (list.First is not null) { var pending = list.First.Value; list.RemoveFirst(); if (queue.Count == 0) queue.Available = NewSignal(); return pending.Request; }
                    waitTask = queue.Available.Task;
                }
                await waitTask.WaitAsync(timeout.Token);
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return null; }
    }

    public bool Complete(RelayResponseEnvelope response)
    {
        // False for an unknown id, such as one that already timed out and was removed, or for a
        // second response to the same request.
        lock (_gate) return _pending.TryGetValue(response.RequestId, out var pending) && pending.Completion.TrySetResult(response);
    }

    private CenterQueue GetQueue(string id) => _queues.TryGetValue(id, out var queue) ? queue : _queues[id] = new CenterQueue();
    /// <summary>
    /// RunContinuationsAsynchronously keeps waiters' continuations from running inline while the
    /// completer still holds the lock.
    /// </summary>
    private static TaskCompletionSource<bool> NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Error responses carry a JSON object with a Message property, base64-encoded, and a
    /// Retry-After header of 5 seconds.
    /// </summary>
    private static RelayResponseEnvelope Error(string id, int status, string message) => new()
    {
        RequestId = id,
        StatusCode = status,
        ContentType = "application/json",
        Headers = new Dictionary<string, string[]>
        {
            ["Retry-After"] = ["5"]
        },
        BodyBase64 = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { Message = message }))
    };
}
