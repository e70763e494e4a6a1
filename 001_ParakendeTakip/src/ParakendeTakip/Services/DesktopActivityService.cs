/*
 * Reports program open and close events as JSON to the panel's activity endpoint over the injected
 * HttpClient. Each event carries a fresh event id, the UTC time, and the identity and version
 * given at construction. Every call first flushes queued events from the outbox folder and then
 * sends its own. All of this runs under one five-second budget and one semaphore, so two calls
 * never flush the same files at the same time. Whatever is not sent in time is written back to the
 * outbox for the next call.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ParakendeTakip.Services
{
    /// <summary>
    /// Reports program open and close to the licence panel. An event that cannot be sent within the
    /// time limit is queued as a JSON file in the outbox folder and sent before the next event. Never
    /// throws: the window's close awaits RecordCloseAsync.
    /// </summary>
    public sealed class DesktopActivityService
    {
        private const string ActivityPath = "/api/desktop-activity";
        /// <summary>
        /// One budget covers waiting for the gate, the whole flush and the new event; for example,
        /// if flushing takes 4 s, the new event has 1 s left.
        /// </summary>
        private static readonly TimeSpan SendTimeLimit = TimeSpan.FromSeconds(5);

        private readonly HttpClient _http;
        private readonly string _outboxDirectory;
        private readonly DesktopActivityIdentity _identity;
        private readonly string _appVersion;
        /// <summary>
        /// Single-slot gate: an open and a close in flight together flush the outbox one after the
        /// other, not in parallel over the same files.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        public DesktopActivityService(HttpClient http, string outboxDirectory, DesktopActivityIdentity identity, string appVersion)
        {
            _http = http;
            _outboxDirectory = outboxDirectory;
            _identity = identity;
            _appVersion = appVersion;
        }

        public Task RecordOpenAsync() => RecordAsync("open");

        public Task RecordCloseAsync() => RecordAsync("close");

        private async Task RecordAsync(string eventType)
        {
            // The event is serialised before any sending, so the same JSON, with the same eventId,
            // is what gets queued on failure and resent later.
            string json = JsonSerializer.Serialize(new
            {
                eventId = Guid.NewGuid().ToString("N"),
                eventType,
                occurredAtUtc = DateTime.UtcNow,
                customerId = _identity.CustomerId,
                userId = _identity.UserId,
                licenseId = _identity.LicenseId,
                hardwareId = _identity.HardwareId,
                hardwareHash = _identity.HardwareHash,
                appVersion = _appVersion,
                machineName = Environment.MachineName
            });

            using var timeLimit = new CancellationTokenSource(SendTimeLimit);
            bool sent = false;
            // Tracks whether the gate was taken; if WaitAsync is cancelled by the time limit,
            // Release must not run, since it would push the count past its maximum of one and
            // throw.
            bool entered = false;
            try
            {
                await _gate.WaitAsync(timeLimit.Token);
                entered = true;
                // Queued events go first, oldest first; the first failure stops the flush.
                foreach (var file in Directory.Exists(_outboxDirectory)
                    ? Directory.GetFiles(_outboxDirectory, "*.json").OrderBy(f => f, StringComparer.Ordinal)
                    : Enumerable.Empty<string>())
                {
                    // A file is deleted only after its POST succeeded, so a failure or timeout
                    // leaves it in the outbox for the next call.
                    if (!await TrySendAsync(await File.ReadAllTextAsync(file, timeLimit.Token), timeLimit.Token))
                        break;
                    File.Delete(file);
                }

                // Reached only if the flush did not throw; a cancelled file read or a failed
                // delete lands in the empty catch with sent still false.
                sent = await TrySendAsync(json, timeLimit.Token);
            }
            catch
            {
            }
            finally
            {
                if (entered)
                    _gate.Release();
            }

            // Queued outside the gate and without the time limit, so a call that timed out while
            // waiting for the gate still keeps its event.
            if (!sent)
                TryQueue(json);
        }

        /// <summary>
        /// Any non-success status, network error or cancellation becomes false, and the caller
        /// treats every one of them as "keep it queued".
        /// </summary>
        private async Task<bool> TrySendAsync(string json, CancellationToken token)
        {
            try
            {
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var response = await _http.PostAsync(ActivityPath, content, token);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        private void TryQueue(string json)
        {
            try
            {
                Directory.CreateDirectory(_outboxDirectory);
                // The name starts with a fixed-width UTC timestamp to the millisecond, so the
                // ordinal sort in RecordAsync sends queued events oldest first. The GUID suffix
                // keeps two events queued in the same millisecond from overwriting each other.
                File.WriteAllText(
                    Path.Combine(_outboxDirectory, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json"),
                    json);
            }
            catch
            {
            }
        }
    }
}
