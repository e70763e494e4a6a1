using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ParakendeTakip.Services
{
    /// <summary>
    /// Seals session.json: HMAC-SHA256 over the payload CustomerSessionStore builds, keyed by a random
    /// 32-byte key kept in session.key beside the session (machine-wide, like the session itself).
    /// A missing key gives a new one, so every older seal fails and the session must be renewed.
    /// </summary>
    public static class SessionProtector
    {
        private static readonly string KeyFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "PerakendeTakip",
            "session.key");

        /// <summary>
        /// Same value as HardwareId.GetHardwareIdHash: SHA-256 of the trimmed, upper-cased id, as hex.
        /// </summary>
        public static string ComputeHardwareIdHash(string? hardwareId)
        {
            string normalized = (hardwareId ?? string.Empty).Trim().ToUpperInvariant();
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        }

        public static string Protect(string payload)
        {
            return Convert.ToHexString(HMACSHA256.HashData(GetOrCreateKey(), Encoding.UTF8.GetBytes(payload)));
        }

        public static bool IsValidForHardware(string mac, string currentHardwareIdHash, Func<string, string> payloadForHash)
        {
            try
            {
                byte[] expected = Convert.FromHexString(Protect(payloadForHash(currentHardwareIdHash)));
                return CryptographicOperations.FixedTimeEquals(expected, Convert.FromHexString(mac.Trim()));
            }
            catch
            {
                return false;
            }
        }

        private static byte[] GetOrCreateKey()
        {
            if (File.Exists(KeyFilePath))
            {
                byte[] key = File.ReadAllBytes(KeyFilePath);
                if (key.Length == 32)
                    return key;
            }

            byte[] newKey = RandomNumberGenerator.GetBytes(32);
            Directory.CreateDirectory(Path.GetDirectoryName(KeyFilePath)!);
            File.WriteAllBytes(KeyFilePath, newKey);
            return newKey;
        }
    }
}
