/*
 * Reads, stores and checks the license file for this machine. A license is first tried as a signed
 * token: the prefix, a base64url JSON payload and an ECDSA signature over it, separated by dots
 * and checked with SHA-256 against the built-in public key. The payload must name this program,
 * this hardware id and a yyyyMMdd date not in the past. If that fails, the text is read as a key
 * and a date split by '|', where the key must equal LicenseManager's value for the raw hardware
 * id.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ParakendeTakip
{
    public class LicenseService
    {
        private const string ProgramName = "PerakendeTakip";
        private const string SignedLicensePrefix = "YSK2";

        // Bu anahtar uygulamanin gomulu public dogrulama anahtaridir.
        private const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEFyou0diAHbmHGR2jllXPLvdDWh5P\nchXvA5JdKoNbur9V9BRJIwvtgOR3qjqSffkE8bN672Ctx5q4X4rm89Q8sw==\n-----END PUBLIC KEY-----";

        private readonly string _licenseFolder =
            @"C:\ProgramData\ParakendeTakip";

        /// <summary>
        /// A fixed machine-wide path, shared by every user account on the computer.
        /// </summary>
        private readonly string _licensePath =
            @"C:\ProgramData\ParakendeTakip\license.key";

        public string GetHardwareId()
        {
            return HardwareId.GetHardwareId();
        }

        /// <summary>
        /// A missing file or any read error counts as invalid rather than throwing.
        /// </summary>
        public bool IsLicenseValid()
        {
            if (!File.Exists(_licensePath))
                return false;

            try
            {
                string savedLicense = File.ReadAllText(_licensePath).Trim();
                return ValidateLicense(savedLicense);
            }
            catch
            {
                return false;
            }
        }

        public bool ValidateLicense(string licenseText)
        {
            if (string.IsNullOrWhiteSpace(licenseText))
            {
                return false;
            }

            string hardwareId = GetHardwareId();
            // Signed payloads are compared against the trimmed, upper-cased id, while the other
            // format derives its key from the id exactly as returned.
            string normalizedHardwareId = NormalizeHardwareId(hardwareId);

            if (TryValidateSignedLicense(licenseText, normalizedHardwareId, out _))
            {
                return true;
            }

            return ValidateLegacyLicense(licenseText, hardwareId);
        }

        /// <summary>
        /// Overwrites any earlier license; the folder is created first so the first save on a
        /// machine works.
        /// </summary>
        public void SaveLicense(string licenseText)
        {
            Directory.CreateDirectory(_licenseFolder);

            File.WriteAllText(_licensePath, licenseText);
        }

        public void DeleteSavedLicense()
        {
            if (File.Exists(_licensePath))
            {
                File.Delete(_licensePath);
            }
        }

        /// <summary>
        /// Returns 0 when there is no file or nothing valid can be read.
        /// </summary>
        public int GetRemainingDays()
        {
            if (!File.Exists(_licensePath))
                return 0;

            string savedLicense = File.ReadAllText(_licensePath).Trim();
            string hardwareId = NormalizeHardwareId(GetHardwareId());

            // An expired signed license fails validation here and then fails the '|' parse too, so
            // it yields 0 rather than a negative count.
            if (TryValidateSignedLicense(savedLicense, hardwareId, out DateTime signedExpireDate))
            {
                // The maximum-date sentinel stands for an unlimited license and is reported as
                // 9999 days.
                if (signedExpireDate == new DateTime(9999, 12, 31))
                {
                    return 9999;
                }

                // Compares whole dates only: a signed license expiring today gives 0, and one
                // expiring in three days gives 3.
                return Math.Max(0, (signedExpireDate.Date - DateTime.Today).Days);
            }

            // For key-and-date text only the date is read; Math.Max keeps past dates at 0.
            if (TryReadLegacyExpireDate(savedLicense, out DateTime expireDate))
            {
                return Math.Max(0, (expireDate.Date - DateTime.Today).Days);
            }

            return 0;
        }

        private bool TryValidateSignedLicense(
            string licenseText,
            string hardwareId,
            out DateTime expireDate)
        {
            // Set so the out value is defined on every failure path; for an expired but otherwise
            // valid license it holds the parsed date even though false is returned.
            expireDate = DateTime.MinValue;

            if (!TryReadSignedLicensePayload(licenseText, out var payload))
            {
                return false;
            }

            // Checks run in this order: signature (inside the payload read), program name ignoring
            // case, hardware id after normalizing both sides, exact date format, then expiry.
            if (!string.Equals(payload.Program, ProgramName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.Equals(NormalizeHardwareId(payload.HardwareId), hardwareId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!DateTime.TryParseExact(
                    payload.ExpireDate,
                    "yyyyMMdd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out expireDate))
            {
                return false;
            }

            // The whole expiry day is still valid, since only dates are compared.
            return expireDate.Date >= DateTime.Today;
        }

        private bool TryReadSignedLicensePayload(string licenseText, out SignedLicensePayload payload)
        {
            payload = new SignedLicensePayload();

            // Ordinal prefix match; any other text is left for the '|' format.
            if (!licenseText.StartsWith(SignedLicensePrefix + ".", StringComparison.Ordinal))
            {
                return false;
            }

            string[] parts = licenseText.Split('.');
            // Exactly three parts are required: the prefix, the payload and the signature; an
            // extra dot anywhere rejects the text.
            if (parts.Length != 3)
            {
                return false;
            }

            try
            {
                byte[] payloadBytes = DecodeBase64Url(parts[1]);
                byte[] signatureBytes = DecodeBase64Url(parts[2]);

                using var ecdsa = ECDsa.Create();
                ecdsa.ImportFromPem(PublicKeyPem);

                // The signature covers the raw payload bytes, so the JSON is parsed only after it
                // verifies, and any change to it fails here.
                if (!ecdsa.VerifyData(
                        payloadBytes,
                        signatureBytes,
                        HashAlgorithmName.SHA256))
                {
                    return false;
                }

                // By System.Text.Json defaults, property names are matched case-sensitively, so
                // payload keys must be spelled as in SignedLicensePayload; absent keys keep their
                // empty defaults.
                var parsed = JsonSerializer.Deserialize<SignedLicensePayload>(payloadBytes);
                if (parsed == null)
                {
                    return false;
                }

                payload = parsed;
                return true;
            }
            catch
            {
                // Bad base64, a failed key import or malformed JSON all end as not valid.
                return false;
            }
        }

        private static bool ValidateLegacyLicense(string licenseText, string hardwareId)
        {
            if (!TryParseLegacyLicense(
                    licenseText,
                    out string savedKey,
                    out DateTime expireDate))
            {
                return false;
            }

            string hardwareLicense = LicenseManager.GenerateLicense(hardwareId);

            if (savedKey != hardwareLicense)
            {
                return false;
            }

            // Compares against the current time, so a date without a time parses to midnight and
            // such a license stops at the start of its expiry day, whereas the signed check keeps
            // the whole day.
            return DateTime.Now <= expireDate;
        }

        private static bool TryReadLegacyExpireDate(string licenseText, out DateTime expireDate)
        {
            expireDate = DateTime.MinValue;

            if (!TryParseLegacyLicense(
                    licenseText,
                    out _,
                    out expireDate))
            {
                return false;
            }

            return true;
        }

        private static bool TryParseLegacyLicense(
            string licenseText,
            out string licenseKey,
            out DateTime expireDate)
        {
            licenseKey = string.Empty;
            expireDate = DateTime.MinValue;

            if (!licenseText.Contains("|"))
            {
                return false;
            }

            string[] parts = licenseText.Split('|');
            if (parts.Length < 2)
            {
                return false;
            }

            // Only the first two parts are used: in "a|b|c" the key is "a" and the date is "b".
            licenseKey = parts[0];

            // Parsed with the current culture, so the accepted date order follows the machine's
            // regional settings.
            return DateTime.TryParse(parts[1], out expireDate);
        }

        private static string NormalizeHardwareId(string? hardwareId)
        {
            return (hardwareId ?? string.Empty).Trim().ToUpperInvariant();
        }

        private static byte[] DecodeBase64Url(string value)
        {
            string normalized = value
                .Replace('-', '+')
                .Replace('_', '/');

            // Restores the padding that base64url drops: a length of 2 mod 4 gets "==" and 3 gets
            // "=", so "QQ" becomes "QQ==". A remainder of 1 is left as it is and makes
            // FromBase64String throw, which the caller catches.
            switch (normalized.Length % 4)
            {
                case 2:
                    normalized += "==";
                    break;
                case 3:
                    normalized += "=";
                    break;
            }

            return Convert.FromBase64String(normalized);
        }

        /// <summary>
        /// Shape of the signed JSON payload; IssuedAtUtc and LicenseId are deserialized but never
        /// checked in this class.
        /// </summary>
        private sealed class SignedLicensePayload
        {
            public string Program { get; set; } = string.Empty;
            public string HardwareId { get; set; } = string.Empty;
            public string ExpireDate { get; set; } = string.Empty;
            public string IssuedAtUtc { get; set; } = string.Empty;
            public string LicenseId { get; set; } = string.Empty;
        }
    }
}
