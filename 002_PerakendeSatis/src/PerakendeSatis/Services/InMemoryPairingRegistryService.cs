/*
 * Keeps, in process memory, the central PCs that announce themselves, short-lived codes that let a
 * mobile device find one of those centers, temporary support-access grants per center, and counts
 * of failed code lookups per caller key. A center stays listed for two minutes after each
 * registration or heartbeat. StartPairing issues a code for a listed online center, and Resolve or
 * CompletePairing look that code up, with CompletePairing consuming it. Every public entry point
 * first runs CleanupExpired, so stale entries are dropped lazily when the registry is used. All
 * maps are concurrent dictionaries whose keys ignore case.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using PerakendeSatis.Models;

namespace PerakendeSatis.Services
{
    public sealed class InMemoryPairingRegistryService
    {
        /// <summary>
        /// How long a center stays listed after its last registration or heartbeat; a center that
        /// stops sending heartbeats is removed once this passes.
        /// </summary>
        private static readonly TimeSpan CenterTtl = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan PairingTtl = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan SupportAccessTtl = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Failures are counted in a window that slides from the last failure: a new failure ten or
        /// more minutes after the previous one starts the count again at one.
        /// </summary>
        private static readonly TimeSpan PairingAttemptWindow = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan PairingAttemptLockTtl = TimeSpan.FromMinutes(10);
        /// <summary>
        /// GeneratePairCode also uses this as the number of random six-digit codes it tries before
        /// falling back.
        /// </summary>
        private const int MaxFailedPairingAttempts = 10;

        /// <summary>
        /// Keyed by trimmed center id; lookups ignore case, so 'ABC' and 'abc' are the same center.
        /// </summary>
        private readonly ConcurrentDictionary<string, RegisteredCenterNode> _centers =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keyed by pair code. Consumed sessions are removed on the next cleanup, so a used code is
        /// usually reported as not found rather than as already used.
        /// </summary>
        private readonly ConcurrentDictionary<string, PairingSession> _sessions =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Center id mapped to the UTC time when support access granted through Resolve ends.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _supportAccessByCenter =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keyed by the trimmed, caller-supplied attempt key; callers passing no key are never
        /// counted or locked.
        /// </summary>
        private readonly ConcurrentDictionary<string, PairingAttemptState> _pairingAttempts =
            new(StringComparer.OrdinalIgnoreCase);

        public RegisteredCenterNode RegisterCenter(CenterHeartbeatRequest request)
        {
            CleanupExpired();

            var now = DateTime.UtcNow;
            var centerId = Normalize(request.CenterId);
            if (string.IsNullOrWhiteSpace(centerId))
            {
                // A request without an id gets a fresh 32-character hex id, so each such call
                // registers a separate center, and later heartbeats must send the returned
                // CenterId.
                centerId = Guid.NewGuid().ToString("N");
            }

            // Re-registering an existing id keeps its original RegisteredAtUtc while refreshing
            // the heartbeat and pushing expiry two minutes ahead; a blank RemoteBaseUrl throws
            // InvalidOperationException before anything is stored.
            var item = new RegisteredCenterNode
            {
                CenterId = centerId,
                CenterName = string.IsNullOrWhiteSpace(request.CenterName) ? "Merkez PC" : request.CenterName.Trim(),
                RemoteBaseUrl = NormalizeRequiredUrl(request.RemoteBaseUrl, nameof(request.RemoteBaseUrl)),
                LocalBaseUrl = NormalizeOptionalUrl(request.LocalBaseUrl),
                Application = string.IsNullOrWhiteSpace(request.Application) ? "PerakendeTakip" : request.Application.Trim(),
                Version = Normalize(request.Version),
                RegisteredAtUtc = _centers.TryGetValue(centerId, out var existing) ? existing.RegisteredAtUtc : now,
                LastHeartbeatUtc = now,
                ExpiresAtUtc = now.Add(CenterTtl)
            };

            // Replaces any previous entry for the same id.
            _centers[centerId] = item;
            return item;
        }

        /// <summary>
        /// Unlike RegisterCenter this requires an id, but an id that is not listed is still
        /// registered as a new center rather than rejected.
        /// </summary>
        public RegisteredCenterNode Heartbeat(CenterHeartbeatRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.CenterId))
            {
                throw new InvalidOperationException("CenterId zorunludur.");
            }

            return RegisterCenter(request);
        }

        public MobilePairingResult StartPairing(StartPairingRequest request)
        {
            CleanupExpired();

            if (string.IsNullOrWhiteSpace(request.CenterId))
            {
                return Fail("CenterId zorunludur.");
            }

            // The center must be listed and report IsOnline; the id is trimmed here to match how
            // RegisterCenter stored it.
            if (!_centers.TryGetValue(request.CenterId.Trim(), out var center) || !center.IsOnline)
            {
                return Fail("Merkez aktif degil veya bulunamadi.");
            }

            var pairCode = GeneratePairCode();
            var session = new PairingSession
            {
                PairCode = pairCode,
                CenterId = center.CenterId,
                CreatedAtUtc = DateTime.UtcNow,
                ExpiresAtUtc = DateTime.UtcNow.Add(PairingTtl)
            };

            _sessions[pairCode] = session;

            // Unlike the resolve result, this one carries no RemoteBaseUrl or LocalBaseUrl; those
            // come back only from Resolve or CompletePairing with the code.
            return new MobilePairingResult
            {
                Success = true,
                Message = "Pairing kodu olusturuldu.",
                PairCode = pairCode,
                ExpiresAtUtc = session.ExpiresAtUtc,
                CenterId = center.CenterId,
                CenterName = center.CenterName,
                Application = center.Application,
                Version = center.Version
            };
        }

        /// <summary>
        /// Consumes the code and records the device fingerprint and name on the session; a second
        /// completion with the same code fails.
        /// </summary>
        public MobilePairingResult CompletePairing(CompletePairingRequest request, string? attemptKey = null)
        {
            return ResolvePairCode(
                request.PairCode,
                consume: true,
                mobileDeviceFingerprint: request.MobileDeviceFingerprint,
                mobileDeviceName: request.MobileDeviceName,
                attemptKey: attemptKey);
        }

        /// <summary>
        /// Looks the code up without consuming it, so it can be resolved repeatedly until it
        /// expires or is completed.
        /// </summary>
        public MobilePairingResult Resolve(string pairCode, bool supportMode = false, string? attemptKey = null)
        {
            var resolved = ResolvePairCode(pairCode, consume: false, attemptKey: attemptKey);
            // In support mode a successful lookup opens a two-minute support window for the code's
            // center, read by HasActiveSupportAccess; a repeat lookup extends it.
            if (supportMode && resolved.Success && !string.IsNullOrWhiteSpace(resolved.CenterId))
            {
                _supportAccessByCenter[resolved.CenterId] = DateTime.UtcNow.Add(SupportAccessTtl);
            }

            return resolved;
        }

        public bool IsCenterOnline(string centerId)
        {
            CleanupExpired();
            return !string.IsNullOrWhiteSpace(centerId) && _centers.TryGetValue(centerId.Trim(), out var center) && center.IsOnline;
        }

        public bool HasActiveSupportAccess(string centerId)
        {
            CleanupExpired();
            if (string.IsNullOrWhiteSpace(centerId))
            {
                return false;
            }

            // The end time is compared again because cleanup runs only on calls; a grant ending
            // exactly now counts as ended.
            return _supportAccessByCenter.TryGetValue(centerId.Trim(), out var until) && until > DateTime.UtcNow;
        }

        private MobilePairingResult ResolvePairCode(string pairCode, bool consume, string? mobileDeviceFingerprint = null, string? mobileDeviceName = null, string? attemptKey = null)
        {
            CleanupExpired();

            // The lock check comes before any lookup, so a locked key is refused even when it
            // sends a correct code.
            if (IsAttemptLocked(attemptKey, out var retryAfterSeconds))
            {
                return RateLimited(retryAfterSeconds);
            }

            // Empty, unknown, already used and expired codes each count as a failed attempt for
            // the key; an offline center does not, since the code itself matched a session.
            var code = Normalize(pairCode);
            if (string.IsNullOrWhiteSpace(code))
            {
                RegisterFailedAttempt(attemptKey);
                return Fail("Pairing kodu zorunludur.");
            }

            if (!_sessions.TryGetValue(code, out var session))
            {
                RegisterFailedAttempt(attemptKey);
                return Fail("Pairing kodu bulunamadi.");
            }

            // Reached only when the code was consumed after this call's cleanup ran; otherwise
            // cleanup has already removed consumed sessions.
            if (session.IsConsumed)
            {
                RegisterFailedAttempt(attemptKey);
                return Fail("Pairing kodu daha once kullanildi.");
            }

            // Time may pass between cleanup and this check, so expiry is tested again and the
            // session dropped.
            if (session.ExpiresAtUtc <= DateTime.UtcNow)
            {
                _sessions.TryRemove(code, out _);
                RegisterFailedAttempt(attemptKey);
                return Fail("Pairing kodunun suresi doldu.");
            }

            if (!_centers.TryGetValue(session.CenterId, out var center) || !center.IsOnline)
            {
                return Fail("Merkez su anda cevrimici degil.");
            }

            // Any matching code resets the key's failure count, even in a lookup that does not
            // consume it.
            ClearAttempts(attemptKey);

            if (consume)
            {
                // Checked again under the session's lock, so of two completions at once only one consumes the code.
                lock (session)
                {
                    if (session.IsConsumed)
                    {
                        return Fail("Pairing kodu daha once kullanildi.");
                    }

                    session.IsConsumed = true;
                    session.MobileDeviceFingerprint = Normalize(mobileDeviceFingerprint);
                    session.MobileDeviceName = Normalize(mobileDeviceName);
                    session.CompletedAtUtc = DateTime.UtcNow;
                }
            }

            // ExpiresAtUtc still reports the session's original expiry after completion.
            return new MobilePairingResult
            {
                Success = true,
                Message = consume ? "Pairing tamamlandi." : "Merkez bilgisi bulundu.",
                // CompletePairing sonrasi pairCode artik gerekli degildir (consume=true’de kod tuketildi).
                PairCode = consume ? null : session.PairCode,
                ExpiresAtUtc = session.ExpiresAtUtc,
                CenterId = center.CenterId,
                CenterName = center.CenterName,
                RemoteBaseUrl = center.RemoteBaseUrl,
                LocalBaseUrl = center.LocalBaseUrl,
                Application = center.Application,
                Version = center.Version
            };
        }

        private string GeneratePairCode()
        {
            // GetInt32's upper bound is exclusive, so codes range from 100000 to 999998 and always
            // have six digits.
            for (var i = 0; i < MaxFailedPairingAttempts; i++)
            {
                var candidate = RandomNumberGenerator.GetInt32(100000, 999999).ToString();
                if (!_sessions.ContainsKey(candidate))
                {
                    return candidate;
                }
            }

            // After ten collisions, falls back to the first eight hex characters of a new GUID,
            // uppercased; session lookups ignore case either way.
            return Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        }

        private void CleanupExpired()
        {
            var now = DateTime.UtcNow;

            // Consumed sessions are removed along with expired ones, so a completed code cannot be
            // resolved again.
            foreach (var key in _sessions.Where(x => x.Value.ExpiresAtUtc <= now || x.Value.IsConsumed).Select(x => x.Key).ToList())
            {
                _sessions.TryRemove(key, out _);
            }

            foreach (var key in _centers.Where(x => x.Value.ExpiresAtUtc <= now).Select(x => x.Key).ToList())
            {
                _centers.TryRemove(key, out _);
            }

            foreach (var key in _supportAccessByCenter.Where(x => x.Value <= now).Select(x => x.Key).ToList())
            {
                _supportAccessByCenter.TryRemove(key, out _);
            }

            // A locked key is dropped once its lock ends; an unlocked key is dropped ten minutes
            // after its last failure, which also resets its count.
            foreach (var key in _pairingAttempts
                .Where(x => (x.Value.LockedUntilUtc.HasValue && x.Value.LockedUntilUtc.Value <= now)
                            || (!x.Value.LockedUntilUtc.HasValue && x.Value.LastAttemptUtc.Add(PairingAttemptWindow) <= now))
                .Select(x => x.Key)
                .ToList())
            {
                _pairingAttempts.TryRemove(key, out _);
            }
        }

        private bool IsAttemptLocked(string? attemptKey, out int retryAfterSeconds)
        {
            retryAfterSeconds = 0;
            var normalizedKey = NormalizeAttemptKey(attemptKey);
            if (string.IsNullOrWhiteSpace(normalizedKey)
                || !_pairingAttempts.TryGetValue(normalizedKey, out var attempt))
            {
                return false;
            }

            var now = DateTime.UtcNow;
            // A key with failures below the limit has no lock time and is not locked.
            if (attempt.LockedUntilUtc == null)
            {
                return false;
            }

            // An ended lock is removed here, so the key's next failure starts a fresh count at
            // one.
            if (attempt.LockedUntilUtc <= now)
            {
                _pairingAttempts.TryRemove(normalizedKey, out _);
                return false;
            }

            // Rounded up and at least one second: 90.2 seconds left gives 91, and 0.3 seconds
            // gives 1.
            retryAfterSeconds = Math.Max(1, (int)Math.Ceiling((attempt.LockedUntilUtc.Value - now).TotalSeconds));
            return true;
        }

        /// <summary>
        /// Example: failures at minutes 0, 1, ..., 9 reach ten and lock the key until minute 19; a
        /// failure ten minutes after the previous one restarts the count at one. A blank key is not
        /// tracked.
        /// </summary>
        private void RegisterFailedAttempt(string? attemptKey)
        {
            var normalizedKey = NormalizeAttemptKey(attemptKey);
            if (string.IsNullOrWhiteSpace(normalizedKey))
            {
                return;
            }

            var now = DateTime.UtcNow;
            _pairingAttempts.AddOrUpdate(
                normalizedKey,
                _ => new PairingAttemptState
                {
                    FirstAttemptUtc = now,
                    LastAttemptUtc = now,
                    FailedCount = 1
                },
                (_, existing) =>
                {
                    // A gap of the full window since the last failure clears the count and lock
                    // before this failure is added.
                    if (existing.LastAttemptUtc.Add(PairingAttemptWindow) <= now)
                    {
                        existing.FirstAttemptUtc = now;
                        existing.FailedCount = 0;
                        existing.LockedUntilUtc = null;
                    }

                    existing.LastAttemptUtc = now;
                    existing.FailedCount++;

                    // The tenth failure in a window sets the lock; after that, ResolvePairCode
                    // refuses the key at IsAttemptLocked before it can add more.
                    if (existing.FailedCount >= MaxFailedPairingAttempts)
                    {
                        existing.LockedUntilUtc = now.Add(PairingAttemptLockTtl);
                    }

                    return existing;
                });
        }

        /// <summary>
        /// Called on every successful code lookup; a blank key is ignored.
        /// </summary>
        private void ClearAttempts(string? attemptKey)
        {
            var normalizedKey = NormalizeAttemptKey(attemptKey);
            if (!string.IsNullOrWhiteSpace(normalizedKey))
            {
                _pairingAttempts.TryRemove(normalizedKey, out _);
            }
        }

        /// <summary>
        /// Carries IsRateLimited and the remaining lock time in seconds alongside the failure
        /// message.
        /// </summary>
        private static MobilePairingResult RateLimited(int retryAfterSeconds)
            => new()
            {
                Success = false,
                IsRateLimited = true,
                RetryAfterSeconds = retryAfterSeconds,
                Message = "Cok fazla hatali pairing denemesi yapildi. Lutfen 10 dakika sonra tekrar deneyin."
            };

        /// <summary>
        /// Mutable per-key failure record, changed in place by the AddOrUpdate update delegate.
        /// </summary>
        private sealed class PairingAttemptState
        {
            public DateTime FirstAttemptUtc { get; set; }
            public DateTime LastAttemptUtc { get; set; }
            public int FailedCount { get; set; }
            public DateTime? LockedUntilUtc { get; set; }
        }

        private static MobilePairingResult Fail(string message)
            => new()
            {
                Success = false,
                Message = message
            };

        /// <summary>
        /// Throws InvalidOperationException naming the field when the value is blank after
        /// trimming.
        /// </summary>
        private static string NormalizeRequiredUrl(string? value, string fieldName)
        {
            var normalized = NormalizeOptionalUrl(value);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                throw new InvalidOperationException($"{fieldName} zorunludur.");
            }

            return normalized;
        }

        /// <summary>
        /// Trims whitespace and then all trailing slashes, so a value ending in '//' loses both;
        /// blank input gives null.
        /// </summary>
        private static string? NormalizeOptionalUrl(string? value)
        {
            var normalized = Normalize(value);
            return string.IsNullOrWhiteSpace(normalized) ? null : normalized.TrimEnd('/');
        }

        /// <summary>
        /// Null or whitespace input becomes an empty string, never null.
        /// </summary>
        private static string Normalize(string? value)
            => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

        private static string NormalizeAttemptKey(string? value)
            => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }
}
