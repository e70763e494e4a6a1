/*
 * Keeps all mobile pairing state in one in-memory object, guarded by a single lock and written
 * back to the JSON file after every change. A device pairs with either the rotating local code or
 * a registered temporary code; success produces a random access token that is returned once, while
 * only its SHA-256 hash is stored. Later requests are checked by hashing the presented token and
 * looking it up among the paired devices.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;

namespace PerakendeSatis.Services;

/// <summary>The settings page's view of mobile access: the local pairing code and the paired devices.</summary>
public sealed record MobileAccessOverview(string PairingCode, IReadOnlyList<PairedMobileDeviceInfo> PairedDevices);

/// <summary>
/// Mobile pairing for this center: a local 6-digit code (60 s, at most 5 wrong tries, then a new one),
/// codes issued by the pairing registry until their expiry, and the paired devices with the hash of
/// their access token. Kept in mobile-access.json in the content root, so pairings survive restarts.
/// </summary>
public sealed class MobileAccessService
{
    /// <summary>
    /// A local code older than 60 seconds counts as expired; GetOverview then issues a new one.
    /// </summary>
    private static readonly TimeSpan LocalCodeLifetime = TimeSpan.FromSeconds(60);
    /// <summary>
    /// After five failed tries the local code stops working until a new one is made.
    /// </summary>
    private const int MaxPairingAttempts = 5;

    /// <summary>
    /// Every public method that touches _state takes this lock, so one request's changes and file
    /// write are not interleaved with another's.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _filePath;
    private readonly State _state;

    public MobileAccessService(IHostEnvironment environment)
    {
        _filePath = Path.Combine(environment.ContentRootPath, "mobile-access.json");
        // Read once at start; a missing file or a JSON null gives an empty state whose blank code
        // IsLocalCodeUsable rejects, so the first GetOverview creates one. A file that is not
        // valid JSON makes the constructor throw.
        _state = File.Exists(_filePath)
            ? JsonSerializer.Deserialize<State>(File.ReadAllText(_filePath)) ?? new State()
            : new State();
    }

    public MobileAccessOverview GetOverview()
    {
        lock (_gate)
        {
            // Replaces the code if it is blank, older than 60 s or at the failure limit, so the
            // page shows a code that can still be used.
            if (!IsLocalCodeUsable())
            {
                NewLocalCode();
            }

            return new MobileAccessOverview(
                _state.PairingCode,
                _state.Devices
                    .OrderByDescending(x => x.PairedAt)
                    .Select(x => new PairedMobileDeviceInfo(x.DeviceFingerprint, x.DisplayName, x.AppId, x.PairedAt, x.LastSeenAt))
                    .ToList());
        }
    }

    public void RotatePairingCode()
    {
        lock (_gate)
        {
            NewLocalCode();
        }
    }

    public void RegisterTemporaryPairingCode(string? pairCode, DateTime? expiresAtUtc)
    {
        if (string.IsNullOrWhiteSpace(pairCode))
        {
            return;
        }

        lock (_gate)
        {
            // Expired codes are purged on each registration; duplicates are not checked, so the
            // same code can be listed twice.
            _state.TemporaryCodes.RemoveAll(x => x.ExpiresAtUtc <= DateTime.UtcNow);
            // Without an expiry the code lasts five minutes from now; the code is stored trimmed.
            _state.TemporaryCodes.Add(new TemporaryCode
            {
                Code = pairCode.Trim(),
                ExpiresAtUtc = expiresAtUtc ?? DateTime.UtcNow.AddMinutes(5)
            });
            Save();
        }
    }

    public MobilePairResult PairDevice(string pairingCode, string deviceFingerprint, string deviceName, string appId)
    {
        var code = pairingCode?.Trim() ?? string.Empty;
        var fingerprint = deviceFingerprint?.Trim() ?? string.Empty;
        if (code.Length == 0 || fingerprint.Length == 0)
        {
            return MobilePairResult.Fail("Eslestirme kodu ve cihaz kimligi zorunludur.");
        }

        lock (_gate)
        {
            // Temporary codes are tried first and compared ignoring case; the local code needs an
            // exact match.
            var temporary = _state.TemporaryCodes.FirstOrDefault(x =>
                x.ExpiresAtUtc > DateTime.UtcNow && string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));

            if (temporary is not null)
            {
                // A temporary code works once and is removed on use.
                _state.TemporaryCodes.Remove(temporary);
            }
            else if (IsLocalCodeUsable() && string.Equals(_state.PairingCode, code, StringComparison.Ordinal))
            {
                // A used local code is replaced at once, so the same six digits cannot pair a
                // second device.
                NewLocalCode();
            }
            else
            {
                // Any failure, a wrong temporary code included, counts against the local code;
                // five wrong entries make IsLocalCodeUsable false even within the 60 s.
                _state.FailedAttempts++;
                Save();
                return MobilePairResult.Fail("Eslestirme kodu hatali veya suresi dolmus.");
            }

            // 32 random bytes give a 64-character hex token; it leaves this method only in the
            // result and is stored as its hash.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            // Re-pairing a fingerprint replaces its old entry, which invalidates the earlier
            // token; a blank device name falls back to the fingerprint.
            _state.Devices.RemoveAll(x => x.DeviceFingerprint == fingerprint);
            _state.Devices.Add(new PairedDevice
            {
                DeviceFingerprint = fingerprint,
                DisplayName = string.IsNullOrWhiteSpace(deviceName) ? fingerprint : deviceName.Trim(),
                AppId = appId?.Trim() ?? string.Empty,
                PairedAt = DateTime.Now,
                TokenHash = HashToken(token)
            });
            Save();
            return MobilePairResult.Success(token, "Cihaz eslestirildi.");
        }
    }

    public bool RemovePairedDevice(string deviceFingerprint)
    {
        lock (_gate)
        {
            // Matches the fingerprint exactly as given; Save runs only when something was removed.
            var removed = _state.Devices.RemoveAll(x => x.DeviceFingerprint == deviceFingerprint) > 0;
            if (removed)
            {
                Save();
            }

            return removed;
        }
    }

    /// <summary>Checks a paired device's access token and notes when the device was last seen.</summary>
    public MobileAccessValidationResult ValidateAccessToken(string? accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return MobileAccessValidationResult.Fail("Erisim anahtari gerekli.");
        }

        // Trimmed before hashing so surrounding whitespace does not break the match with the
        // stored hash.
        var hash = HashToken(accessToken.Trim());
        lock (_gate)
        {
            var device = _state.Devices.FirstOrDefault(x => x.TokenHash == hash);
            if (device is null)
            {
                return MobileAccessValidationResult.Fail("Erisim anahtari gecersiz veya cihaz eslestirmesi silinmis.");
            }

            // Each valid check records LastSeenAt and rewrites the file.
            device.LastSeenAt = DateTime.Now;
            Save();
            return MobileAccessValidationResult.Success(device.DeviceFingerprint);
        }
    }

    private bool IsLocalCodeUsable() =>
        !string.IsNullOrEmpty(_state.PairingCode)
        && DateTime.UtcNow - _state.PairingCodeCreatedAtUtc < LocalCodeLifetime
        && _state.FailedAttempts < MaxPairingAttempts;

    /// <summary>
    /// GetInt32(0, 1_000_000) yields 0 to 999999 and D6 pads it, e.g. 4217 becomes "004217"; the
    /// failure count restarts at zero.
    /// </summary>
    private void NewLocalCode()
    {
        _state.PairingCode = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        _state.PairingCodeCreatedAtUtc = DateTime.UtcNow;
        _state.FailedAttempts = 0;
        Save();
    }

    /// <summary>
    /// Serializes the whole state and overwrites the file; callers already hold the lock.
    /// </summary>
    private void Save() => File.WriteAllText(_filePath, JsonSerializer.Serialize(_state));

    /// <summary>
    /// Hex of SHA-256 over the UTF-8 bytes; the same token always gives the same hash, which the
    /// lookup in ValidateAccessToken relies on.
    /// </summary>
    private static string HashToken(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    private sealed class State
    {
        public string PairingCode { get; set; } = string.Empty;
        public DateTime PairingCodeCreatedAtUtc { get; set; }
        public int FailedAttempts { get; set; }
        public List<TemporaryCode> TemporaryCodes { get; set; } = new();
        public List<PairedDevice> Devices { get; set; } = new();
    }

    private sealed class TemporaryCode
    {
        public string Code { get; set; } = string.Empty;
        public DateTime ExpiresAtUtc { get; set; }
    }

    private sealed class PairedDevice
    {
        public string DeviceFingerprint { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string AppId { get; set; } = string.Empty;
        public DateTime PairedAt { get; set; }
        public DateTime? LastSeenAt { get; set; }
        public string TokenHash { get; set; } = string.Empty;
    }
}
