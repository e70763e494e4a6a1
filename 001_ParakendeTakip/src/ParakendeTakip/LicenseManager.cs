/*
 * Derives the key for key-and-date licenses: the SHA-256 of the UTF-8 hardware id as uppercase
 * hex, cut to its first 16 characters, which are the first 8 bytes of the hash.
 */
using System.Security.Cryptography;
using System.Text;

namespace ParakendeTakip
{
    public static class LicenseManager
    {
        public static string GenerateLicense(string hardwareId)
        {
            using SHA256 sha = SHA256.Create();

            byte[] inputBytes = Encoding.UTF8.GetBytes(hardwareId);

            byte[] hash = sha.ComputeHash(inputBytes);

            StringBuilder sb = new();

            foreach (byte b in hash)
            {
                sb.Append(b.ToString("X2"));
            }

            return sb.ToString().Substring(0, 16);
        }
    }
}
