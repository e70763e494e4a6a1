/*
 * Keeps the signed-in customer's license session in static state, saves it as two JSON files under
 * the machine-wide application data folder, and ties it to this machine's hardware hash. Set and
 * MarkServerValidationSucceeded stamp a MAC over a pipe-joined summary of the session, then re-run
 * EnsureCurrentSessionIsValid before they write anything to disk. LoadFromDisk reads session.json
 * back and passes it through the same check. HasMatchingValidatedServerSession then compares it
 * with the separately stamped server-session file. When a check fails, state is cleared; on a
 * hash, MAC or expiry failure the session file is also moved aside as ".invalid" and both files
 * are deleted.
 */
using ParakendeTakip.Models;
using System.IO;
using System.Text.Json;

namespace ParakendeTakip.Services;

public static class CustomerSessionStore
{
    /// <summary>
    /// Program name that the local session and the server file must both carry, compared trimmed
    /// and case-insensitively.
    /// </summary>
    private const string ExpectedProgramName = "PerakendeTakip";
    /// <summary>
    /// CommonApplicationData is machine-wide rather than per user, so every Windows account on the
    /// machine reads the same session files.
    /// </summary>
    private static readonly string SessionFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PerakendeTakip");
    private static readonly string SessionFilePath = Path.Combine(SessionFolder, "session.json");
    /// <summary>
    /// Companion file stamped through ServerSessionFileProtector and read back only by
    /// TryLoadServerSession.
    /// </summary>
    private static readonly string ServerSessionFilePath = Path.Combine(SessionFolder, "server-session.json");

    public static LoginResponse? Current { get; private set; }
    public static string? PersistedUserName { get; private set; }
    /// <summary>
    /// The raw hardware id is held only in memory, because session.json stores just its hash; after
    /// a load it stays null unless the caller supplies the current id.
    /// </summary>
    public static string? PersistedHardwareId { get; private set; }
    private static string? PersistedHardwareIdHash { get; set; }
    private static DateTime? PersistedIssuedAtUtc { get; set; }
    /// <summary>
    /// Produced by SessionProtector.Protect over the BuildSessionMacPayload string and checked in
    /// EnsureCurrentSessionIsValid.
    /// </summary>
    private static string? PersistedSessionMac { get; set; }
    public static DateTime? LastServerValidationUtc { get; private set; }

    /// <summary>
    /// Reading this property can change state: a failed check clears the session and may delete the
    /// files on disk.
    /// </summary>
    public static bool HasActiveSession
    {
        get
        {
            var currentHardwareIdHash = HardwareId.GetHardwareIdHash();
            EnsureCurrentSessionIsValid(currentHardwareIdHash);
            return Current != null;
        }
    }

    public static bool HasActiveSessionForHardware(string? currentHardwareIdHash)
    {
        EnsureCurrentSessionIsValid(currentHardwareIdHash);
        return Current != null;
    }

    /// <summary>
    /// After LoadFromDisk(hash) the raw id is null, so this stays false until an id is supplied
    /// again.
    /// </summary>
    public static bool HasValidationPayload =>
        !string.IsNullOrWhiteSpace(PersistedUserName) &&
        !string.IsNullOrWhiteSpace(PersistedHardwareId);

    /// <summary>
    /// RememberCredentials must run first: without a user name the validation below clears the
    /// session and deletes the files, and without a hardware id the hash is taken of an empty
    /// string.
    /// </summary>
    public static void Set(LoginResponse response)
    {
        Current = response;
        PersistedHardwareIdHash = SessionProtector.ComputeHardwareIdHash(PersistedHardwareId ?? string.Empty);
        PersistedIssuedAtUtc = DateTime.UtcNow;
        LastServerValidationUtc = DateTime.UtcNow;
        PersistedSessionMac = SessionProtector.Protect(BuildSessionMacPayload(new PersistedSessionPayload
        {
            Response = Current,
            UserName = PersistedUserName,
            HardwareIdHash = PersistedHardwareIdHash,
            IssuedAtUtc = PersistedIssuedAtUtc
        }));
        // Re-checking against the live machine hash keeps an unsuccessful, wrong-program, expired
        // or mismatched response from ever being written to disk.
        EnsureCurrentSessionIsValid(HardwareId.GetHardwareIdHash());
        if (Current == null)
        {
            DeleteSessionFiles();
            return;
        }
        SaveSessionToDisk();
        SaveServerSessionToDisk();
    }

    public static void RememberCredentials(string? userName, string? password, string? hardwareId)
    {
        RememberCredentials(userName, hardwareId);
    }

    public static void RememberCredentials(string? userName, string? hardwareId)
    {
        // Blank input becomes null and anything else is trimmed, so "   " clears the stored name
        // instead of saving whitespace.
        PersistedUserName = string.IsNullOrWhiteSpace(userName) ? null : userName.Trim();
        PersistedHardwareId = string.IsNullOrWhiteSpace(hardwareId) ? null : hardwareId.Trim();
        PersistedHardwareIdHash = string.IsNullOrWhiteSpace(PersistedHardwareId)
            ? null
            : SessionProtector.ComputeHardwareIdHash(PersistedHardwareId);
    }

    public static void Clear()
    {
        Current = null;
        PersistedUserName = null;
        PersistedHardwareId = null;
        PersistedHardwareIdHash = null;
        PersistedIssuedAtUtc = null;
        PersistedSessionMac = null;
        LastServerValidationUtc = null;
        DeleteSessionFiles();
    }

    public static void LoadFromDisk()
    {
        var currentHardwareId = HardwareId.GetHardwareId();
        LoadFromDisk(currentHardwareId, SessionProtector.ComputeHardwareIdHash(currentHardwareId));
    }

    public static void LoadFromDisk(string? currentHardwareIdHash)
    {
        LoadFromDisk(currentHardwareId: null, currentHardwareIdHash: currentHardwareIdHash);
    }

    /// <summary>
    /// A missing file only clears memory. Any exception from reading, parsing or validating falls
    /// into the catch, which wipes the state and also moves aside and deletes the files.
    /// </summary>
    public static void LoadFromDisk(string? currentHardwareId, string? currentHardwareIdHash)
    {
        try
        {
            if (!File.Exists(SessionFilePath))
            {
                ClearLoadedSession();
                return;
            }

            var json = File.ReadAllText(SessionFilePath);
            var payload = JsonSerializer.Deserialize<PersistedSessionPayload>(json);
            Current = payload?.Response;
            PersistedUserName = payload?.UserName;
            // Only the hash is stored in the file; the raw id is restored below only when the
            // session survived validation and the caller passed one.
            PersistedHardwareId = null;
            PersistedHardwareIdHash = payload?.HardwareIdHash;
            PersistedIssuedAtUtc = payload?.IssuedAtUtc;
            PersistedSessionMac = payload?.SessionMac;
            LastServerValidationUtc = payload?.LastServerValidationUtc;
            EnsureCurrentSessionIsValid(currentHardwareIdHash);

            if (Current != null && !string.IsNullOrWhiteSpace(currentHardwareId))
            {
                PersistedHardwareId = currentHardwareId.Trim();
            }
        }
        catch
        {
            Current = null;
            PersistedUserName = null;
            PersistedHardwareId = null;
            PersistedHardwareIdHash = null;
            PersistedIssuedAtUtc = null;
            PersistedSessionMac = null;
            LastServerValidationUtc = null;
            InvalidateSessionFile();
            DeleteSessionFiles();
        }
    }

    /// <summary>
    /// The local session is checked first against the hash of the given id. The server file must
    /// then load, verify and match. Either failure calls Clear, which deletes both files.
    /// </summary>
    public static bool HasMatchingValidatedServerSession(string? currentHardwareId)
    {
        EnsureCurrentSessionIsValid(SessionProtector.ComputeHardwareIdHash(currentHardwareId));
        if (Current == null || string.IsNullOrWhiteSpace(currentHardwareId))
        {
            return false;
        }

        if (!TryLoadServerSession(currentHardwareId, out var serverSession))
        {
            Clear();
            return false;
        }

        if (!SessionsMatch(Current, serverSession, currentHardwareId))
        {
            Clear();
            return false;
        }

        PersistedHardwareId = currentHardwareId.Trim();
        return true;
    }

    /// <summary>
    /// Any response that is null or not successful wipes memory and disk instead of updating them.
    /// </summary>
    public static void MarkServerValidationSucceeded(LoginResponse? response, string? currentHardwareId)
    {
        if (response == null || !response.Success)
        {
            Clear();
            return;
        }

        Current = response;
        PersistedHardwareId = string.IsNullOrWhiteSpace(currentHardwareId) ? null : currentHardwareId.Trim();
        PersistedHardwareIdHash = SessionProtector.ComputeHardwareIdHash(PersistedHardwareId ?? string.Empty);
        LastServerValidationUtc = DateTime.UtcNow;
        // The "??=" keeps the first issue time across revalidations, so the issue time covered by
        // the MAC does not move.
        PersistedIssuedAtUtc ??= DateTime.UtcNow;
        // BuildSessionMacPayload ignores LastServerValidationUtc, so the validation time can
        // advance without breaking the MAC.
        PersistedSessionMac = SessionProtector.Protect(BuildSessionMacPayload(new PersistedSessionPayload
        {
            Response = Current,
            UserName = PersistedUserName,
            HardwareIdHash = PersistedHardwareIdHash,
            IssuedAtUtc = PersistedIssuedAtUtc,
            LastServerValidationUtc = LastServerValidationUtc
        }));
        EnsureCurrentSessionIsValid(HardwareId.GetHardwareIdHash());
        if (Current == null)
        {
            DeleteSessionFiles();
            return;
        }
        SaveSessionToDisk();
        SaveServerSessionToDisk();
    }

    /// <summary>
    /// Last validation takes precedence over issue time. Example: with a 3-day tolerance, a
    /// validation 2 days ago gives true and one 4 days ago gives false. With neither value set, the
    /// result is false.
    /// </summary>
    public static bool IsWithinOfflineTolerance(TimeSpan tolerance)
    {
        var referenceUtc = LastServerValidationUtc ?? PersistedIssuedAtUtc;
        return referenceUtc.HasValue && (DateTime.UtcNow - referenceUtc.Value.ToUniversalTime()) <= tolerance;
    }

    /// <summary>
    /// Rewrites the server file when the raw id becomes known later, for example after
    /// LoadFromDisk(hash); it does not revalidate the session.
    /// </summary>
    public static void EnsureServerSessionFile(string? currentHardwareId)
    {
        if (Current == null || string.IsNullOrWhiteSpace(currentHardwareId))
        {
            return;
        }

        PersistedHardwareId = currentHardwareId.Trim();
        SaveServerSessionToDisk();
    }

    private static void SaveSessionToDisk()
    {
        if (Current == null)
        {
            return;
        }

        Directory.CreateDirectory(SessionFolder);
        var json = JsonSerializer.Serialize(new PersistedSessionPayload
        {
            Response = Current,
            UserName = PersistedUserName,
            HardwareIdHash = PersistedHardwareIdHash,
            IssuedAtUtc = PersistedIssuedAtUtc,
            LastServerValidationUtc = LastServerValidationUtc,
            SessionMac = PersistedSessionMac
        }, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        File.WriteAllText(SessionFilePath, json);
    }

    private static void SaveServerSessionToDisk()
    {
        if (Current == null || string.IsNullOrWhiteSpace(PersistedHardwareId))
        {
            return;
        }

        Directory.CreateDirectory(SessionFolder);
        var serverSession = new ServerSessionFileProtector.ServerSessionPayload
        {
            CustomerId = Current.CustomerId,
            UserId = Current.UserId,
            LicenseId = Current.LicenseId,
            ProgramName = Current.ProgramName,
            ExpireDate = Current.ExpireDate,
            HardwareId = PersistedHardwareId,
            IssuedAt = DateTime.Now,
            IsUnlimited = Current.IsUnlimited,
            UserName = string.IsNullOrWhiteSpace(Current.UserName) ? PersistedUserName : Current.UserName,
            CloudBackupEnabled = Current.CloudBackupEnabled
        };
        // If stamping fails, nothing is written and any earlier server file stays in place.
        if (!ServerSessionFileProtector.TryStampSession(serverSession, PersistedHardwareId, SessionFolder))
        {
            return;
        }

        var json = JsonSerializer.Serialize(serverSession, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        // A leftover ".invalid" sibling is removed before the fresh file is written.
        var invalidPath = ServerSessionFilePath + ".invalid";
        if (File.Exists(invalidPath))
        {
            File.Delete(invalidPath);
        }
        File.WriteAllText(ServerSessionFilePath, json);
    }

    /// <summary>
    /// Failures fall into tiers. A session that is not successful, has no user name or names the
    /// wrong program is cleared from memory only, leaving the files. A missing hash, a hash or MAC
    /// mismatch, or expiry also moves the file aside and deletes both files.
    /// </summary>
    private static void EnsureCurrentSessionIsValid(string? currentHardwareIdHash)
    {
        if (Current == null)
        {
            return;
        }

        var currentProgramName = Current.ProgramName?.Trim();
        if (!Current.Success || string.IsNullOrWhiteSpace(PersistedUserName) ||
            !string.Equals(currentProgramName, ExpectedProgramName, StringComparison.OrdinalIgnoreCase))
        {
            ClearLoadedSession();
            return;
        }

        if (string.IsNullOrWhiteSpace(currentHardwareIdHash))
        {
            ClearLoadedSession();
            InvalidateSessionFile();
            DeleteSessionFiles();
            return;
        }

        var payload = new PersistedSessionPayload
        {
            Response = Current,
            UserName = PersistedUserName,
            HardwareIdHash = currentHardwareIdHash,
            IssuedAtUtc = PersistedIssuedAtUtc
        };

        // Besides plain equality of the stored and current hashes, the MAC is verified by
        // rebuilding the payload string from the hash SessionProtector hands to the callback.
        if (string.IsNullOrWhiteSpace(PersistedHardwareIdHash) ||
            !string.Equals(PersistedHardwareIdHash, currentHardwareIdHash, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(PersistedSessionMac) ||
            !PersistedIssuedAtUtc.HasValue ||
            !SessionProtector.IsValidForHardware(
                PersistedSessionMac,
                currentHardwareIdHash,
                hardwareHash => BuildSessionMacPayload(new PersistedSessionPayload
                {
                    Response = Current,
                    UserName = PersistedUserName,
                    HardwareIdHash = hardwareHash,
                    IssuedAtUtc = PersistedIssuedAtUtc
                })))
        {
            ClearLoadedSession();
            InvalidateSessionFile();
            DeleteSessionFiles();
            return;
        }

        if (Current.IsUnlimited)
        {
            return;
        }

        // Only dates are compared, so a license expiring today still passes: with ExpireDate on
        // day D it is kept on D and rejected on D+1. A missing ExpireDate passes.
        if (Current.ExpireDate.HasValue && Current.ExpireDate.Value.Date < DateTime.Today)
        {
            ClearLoadedSession();
            InvalidateSessionFile();
            DeleteSessionFiles();
        }
    }

    /// <summary>
    /// Example: user " user1 ", ids 5/7/9, successful, not unlimited, no expiry gives
    /// "user1|&lt;program&gt;|5|7|9|1|0||&lt;issue time&gt;|&lt;HASH&gt;". The field order,
    /// trimming, upper-cased hash and UTC "O" format must stay fixed, or every stored MAC stops
    /// verifying.
    /// </summary>
    private static string BuildSessionMacPayload(PersistedSessionPayload payload)
    {
        var response = payload.Response;
        return string.Join("|",
            payload.UserName?.Trim() ?? string.Empty,
            response?.ProgramName?.Trim() ?? string.Empty,
            response?.CustomerId?.ToString() ?? string.Empty,
            response?.UserId?.ToString() ?? string.Empty,
            response?.LicenseId?.ToString() ?? string.Empty,
            response?.Success == true ? "1" : "0",
            response?.IsUnlimited == true ? "1" : "0",
            response?.ExpireDate?.ToUniversalTime().ToString("O") ?? string.Empty,
            payload.IssuedAtUtc?.ToUniversalTime().ToString("O") ?? string.Empty,
            payload.HardwareIdHash?.Trim().ToUpperInvariant() ?? string.Empty);
    }

    /// <summary>
    /// Unlike Clear, this touches memory only and leaves the files on disk.
    /// </summary>
    private static void ClearLoadedSession()
    {
        Current = null;
        PersistedUserName = null;
        PersistedHardwareId = null;
        PersistedHardwareIdHash = null;
        PersistedIssuedAtUtc = null;
        PersistedSessionMac = null;
        LastServerValidationUtc = null;
    }

    /// <summary>
    /// On any exception, a missing file or a failed ServerSessionFileProtector validation, the
    /// result is false.
    /// </summary>
    private static bool TryLoadServerSession(
        string currentHardwareId,
        out ServerSessionFileProtector.ServerSessionPayload? serverSession)
    {
        serverSession = null;
        try
        {
            if (!File.Exists(ServerSessionFilePath))
            {
                return false;
            }

            var json = File.ReadAllText(ServerSessionFilePath);
            serverSession = JsonSerializer.Deserialize<ServerSessionFileProtector.ServerSessionPayload>(json);
            if (!ServerSessionFileProtector.TryValidateSession(serverSession, currentHardwareId, SessionFolder))
            {
                return false;
            }

            if (serverSession == null)
            {
                return false;
            }

            var currentHardwareIdHash = ServerSessionFileProtector.ComputeHardwareIdHash(currentHardwareId);
            // When the license is not unlimited, a missing ExpireDate makes the lifted ">=" false,
            // so the file is rejected. The local check at EnsureCurrentSessionIsValid accepts that
            // case.
            return string.Equals(serverSession.HardwareIdHash?.Trim(), currentHardwareIdHash, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(serverSession.ProgramName?.Trim(), ExpectedProgramName, StringComparison.OrdinalIgnoreCase) &&
                (serverSession.IsUnlimited || serverSession.ExpireDate?.Date >= DateTime.Today);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The HasValue checks on the local ids stop two missing ids from counting as equal, since
    /// lifted "==" treats null == null as true.
    /// </summary>
    private static bool SessionsMatch(
        LoginResponse? localSession,
        ServerSessionFileProtector.ServerSessionPayload? serverSession,
        string currentHardwareId)
    {
        if (localSession == null || serverSession == null)
        {
            return false;
        }

        var currentHardwareIdHash = ServerSessionFileProtector.ComputeHardwareIdHash(currentHardwareId);

        return localSession.Success &&
            localSession.CustomerId.HasValue &&
            localSession.UserId.HasValue &&
            localSession.LicenseId.HasValue &&
            localSession.CustomerId == serverSession.CustomerId &&
            localSession.UserId == serverSession.UserId &&
            localSession.LicenseId == serverSession.LicenseId &&
            string.Equals(localSession.ProgramName?.Trim(), ExpectedProgramName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(serverSession.ProgramName?.Trim(), ExpectedProgramName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(serverSession.HardwareIdHash?.Trim(), currentHardwareIdHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Delete failures are swallowed, so cleanup never throws to the caller.
    /// </summary>
    private static void DeleteSessionFiles()
    {
        try
        {
            if (File.Exists(SessionFilePath))
            {
                File.Delete(SessionFilePath);
            }

            if (File.Exists(ServerSessionFilePath))
            {
                File.Delete(ServerSessionFilePath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Moves the file rather than deleting it, keeping a copy under a name stamped to the second. A
    /// second invalidation within the same second replaces the earlier copy.
    /// </summary>
    private static void InvalidateSessionFile()
    {
        try
        {
            if (!File.Exists(SessionFilePath))
            {
                return;
            }

            Directory.CreateDirectory(SessionFolder);
            var invalidPath = Path.Combine(
                SessionFolder,
                $"session.{DateTime.UtcNow:yyyyMMddHHmmss}.invalid");

            if (File.Exists(invalidPath))
            {
                File.Delete(invalidPath);
            }

            File.Move(SessionFilePath, invalidPath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shape of session.json; SessionMac is stored here but is not part of the MAC input.
    /// </summary>
    private sealed class PersistedSessionPayload
    {
        public LoginResponse? Response { get; set; }
        public string? UserName { get; set; }
        public string? HardwareIdHash { get; set; }
        public DateTime? IssuedAtUtc { get; set; }
        public DateTime? LastServerValidationUtc { get; set; }
        public string? SessionMac { get; set; }
    }
}
