/*
 * Builds a machine fingerprint by concatenating the first processor id, BIOS serial and baseboard
 * serial read through WMI, and can hash it for comparison. Each query is wrapped on its own, so a
 * failing one drops only its part and the id can be partial or empty.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace ParakendeTakip
{
    public static class HardwareId
    {
        public static string GetHardwareId()
        {
            StringBuilder sb = new();

            try
            {
                using var cpuSearcher = new ManagementObjectSearcher("select ProcessorId from Win32_Processor");
                foreach (ManagementObject obj in cpuSearcher.Get())
                {
                    // A null property adds nothing, and the parts are joined with no separator.
                    sb.Append(obj["ProcessorId"]?.ToString());
                    // Only the first instance counts, so a multi-socket machine contributes one
                    // processor id.
                    break;
                }
            }
            catch { }

            try
            {
                using var biosSearcher = new ManagementObjectSearcher("select SerialNumber from Win32_BIOS");
                foreach (ManagementObject obj in biosSearcher.Get())
                {
                    sb.Append(obj["SerialNumber"]?.ToString());
                    break;
                }
            }
            catch { }

            try
            {
                using var motherboardSearcher = new ManagementObjectSearcher("select SerialNumber from Win32_BaseBoard");
                foreach (ManagementObject obj in motherboardSearcher.Get())
                {
                    sb.Append(obj["SerialNumber"]?.ToString());
                    break;
                }
            }
            catch { }

            return sb.ToString();
        }

        public static string GetHardwareIdHash()
        {
            // Trimmed and upper-cased before hashing, so case and surrounding spaces do not change
            // the result; the hex output is 64 uppercase characters.
            string hardwareId = (GetHardwareId() ?? string.Empty).Trim().ToUpperInvariant();
            byte[] bytes = Encoding.UTF8.GetBytes(hardwareId);
            byte[] hash = SHA256.HashData(bytes);
            return Convert.ToHexString(hash);
        }
    }
}
