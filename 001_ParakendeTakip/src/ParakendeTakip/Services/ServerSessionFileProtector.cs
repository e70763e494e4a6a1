using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ParakendeTakip.Services
{
    /// <summary>
    /// Stamps and checks %ProgramData%\PerakendeTakip\server-session.json, the session copy the local
    /// server (002) reads. The server checks it by these same rules:
    /// - File: ServerSessionPayload as JSON with default System.Text.Json options (PascalCase names):
    ///   CustomerId, UserId, LicenseId, ProgramName, ExpireDate, HardwareId, HardwareIdHash, IssuedAt,
    ///   IsUnlimited, UserName, CloudBackupEnabled, Stamp.
    /// - HardwareIdHash: upper-case hex SHA-256 of UTF-8(hardwareId.Trim().ToUpperInvariant()).
    /// - Key: the 32 raw bytes of server-session.key in the same folder, made at random by the first stamp.
    /// - Stamp: upper-case hex HMAC-SHA256(key, UTF-8(text)), where text joins with '|', in this order:
    ///   CustomerId|UserId|LicenseId|ProgramName|ExpireDate|HardwareId|HardwareIdHash|IssuedAt|IsUnlimited|UserName|CloudBackupEnabled
    ///   ints in invariant digits, strings trimmed, HardwareIdHash upper-cased, dates as
    ///   ToString("O", InvariantCulture) of the value read back, flags 1 or 0, null as an empty field.
    /// - Valid: the stamp matches (fixed-time compare) and HardwareIdHash equals the hash of the
    ///   machine's hardware id. Program name and expiry are checked by the reader.
    /// </summary>
    public static class ServerSessionFileProtector
    {
        private const string KeyFileName = "server-session.key";

        public static string ComputeHardwareIdHash(string hardwareId)
        {
            string normalized = (hardwareId ?? string.Empty).Trim().ToUpperInvariant();
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        }

        public static bool TryStampSession(ServerSessionPayload payload, string hardwareId, string sessionFolder)
        {
            try
            {
                string keyPath = Path.Combine(sessionFolder, KeyFileName);
                if (!File.Exists(keyPath) || new FileInfo(keyPath).Length != 32)
                {
                    Directory.CreateDirectory(sessionFolder);
                    File.WriteAllBytes(keyPath, RandomNumberGenerator.GetBytes(32));
                }

                payload.HardwareId = hardwareId.Trim();
                payload.HardwareIdHash = ComputeHardwareIdHash(hardwareId);
                payload.Stamp = ComputeStamp(File.ReadAllBytes(keyPath), payload);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool TryValidateSession(ServerSessionPayload? payload, string hardwareId, string sessionFolder)
        {
            try
            {
                string keyPath = Path.Combine(sessionFolder, KeyFileName);
                if (payload == null || string.IsNullOrWhiteSpace(payload.Stamp) || !File.Exists(keyPath) ||
                    !string.Equals(payload.HardwareIdHash?.Trim(), ComputeHardwareIdHash(hardwareId), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                byte[] key = File.ReadAllBytes(keyPath);
                return key.Length == 32 && CryptographicOperations.FixedTimeEquals(
                    Convert.FromHexString(ComputeStamp(key, payload)),
                    Convert.FromHexString(payload.Stamp.Trim()));
            }
            catch
            {
                return false;
            }
        }

        private static string ComputeStamp(byte[] key, ServerSessionPayload payload)
        {
            string text = string.Join("|",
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

        public class ServerSessionPayload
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
    }
}
