using System.Globalization;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PerakendeSatis.Security;

/// <summary>The desktop shell's session copy (server-session.json); all empty when the file is missing or invalid.</summary>
public sealed class ServerSessionPayload
{
    public int? CustomerId { get; set; }
    public int? UserId { get; set; }
    public int? LicenseId { get; set; }
    public string? ProgramName { get; set; }
    public DateTime? ExpireDate { get; set; }
    public string? HardwareId { get; set; }
    public string? HardwareIdHash { get; set; }
    public DateTime? IssuedAt { get; set; }
    public bool IsUnlimited { get; set; }
    public string? UserName { get; set; }
    public bool CloudBackupEnabled { get; set; }
    public string? Stamp { get; set; }
}

/// <summary>
/// Reads %ProgramData%\PerakendeTakip\server-session.json by the rules of the desktop shell's
/// ServerSessionFileProtector: HMAC-SHA256 stamp keyed by server-session.key beside it, hardware id hash,
/// program name and expiry. A file that fails is renamed to .invalid and an empty payload is used.
/// </summary>
public static class ServerSessionProtector
{
    private const string ExpectedProgramName = "PerakendeTakip";

    public static string SessionFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PerakendeTakip");

    public static string ComputeHardwareIdHash(string hardwareId)
    {
        var normalized = (hardwareId ?? string.Empty).Trim().ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
    }

    /// <summary>
    /// The desktop's hardware id (processor id, BIOS and board serials read through WMI). Null where WMI
    /// does not exist (not Windows): there, as in the shell, the id counts as empty and its hash is compared.
    /// </summary>
    public static string? GetHardwareId()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        var sb = new StringBuilder();
        foreach (var (query, property) in new[]
                 {
                     ("select ProcessorId from Win32_Processor", "ProcessorId"),
                     ("select SerialNumber from Win32_BIOS", "SerialNumber"),
                     ("select SerialNumber from Win32_BaseBoard", "SerialNumber")
                 })
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(query);
                foreach (ManagementObject obj in searcher.Get())
                {
                    sb.Append(obj[property]?.ToString());
                    break;
                }
            }
            catch { }
        }

        return sb.ToString();
    }

    public static ServerSessionPayload Load(string sessionFolder, string? hardwareId)
    {
        var path = Path.Combine(sessionFolder, "server-session.json");
        if (!File.Exists(path))
            return new ServerSessionPayload();

        try
        {
            var payload = JsonSerializer.Deserialize<ServerSessionPayload>(File.ReadAllText(path));
            var key = File.ReadAllBytes(Path.Combine(sessionFolder, "server-session.key"));
            if (payload != null && !string.IsNullOrWhiteSpace(payload.Stamp) && key.Length == 32
                && CryptographicOperations.FixedTimeEquals(
                    Convert.FromHexString(ComputeStamp(key, payload)),
                    Convert.FromHexString(payload.Stamp.Trim()))
                && string.Equals(payload.HardwareIdHash?.Trim(), ComputeHardwareIdHash(hardwareId ?? string.Empty), StringComparison.OrdinalIgnoreCase)
                && string.Equals(payload.ProgramName?.Trim(), ExpectedProgramName, StringComparison.OrdinalIgnoreCase)
                && (payload.IsUnlimited || payload.ExpireDate?.Date >= DateTime.Today))
            {
                return payload;
            }
        }
        catch
        {
        }

        try { File.Move(path, path + ".invalid", true); } catch { }
        return new ServerSessionPayload();
    }

    private static string ComputeStamp(byte[] key, ServerSessionPayload payload)
    {
        var text = string.Join("|",
            payload.CustomerId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            payload.UserId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            payload.LicenseId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            payload.ProgramName?.Trim() ?? string.Empty,
            payload.ExpireDate?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
            payload.HardwareId?.Trim() ?? string.Empty,
            payload.HardwareIdHash?.Trim().ToUpperInvariant() ?? string.Empty,
            payload.IssuedAt?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
            payload.IsUnlimited ? "1" : "0",
            payload.UserName?.Trim() ?? string.Empty,
            payload.CloudBackupEnabled ? "1" : "0");
        return Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text)));
    }
}
