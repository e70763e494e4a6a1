/*
 * Works out the running application's version strings from the entry assembly, or from the
 * executing assembly when there is no entry assembly. The display version tries the informational
 * version, then the file's product version, then the assembly version, in that order.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace ParakendeTakip.Services
{
    public static class AppVersionService
    {
        public static string GetCurrentVersion()
        {
            var version = GetCurrentVersionObject();
            // A version such as 1.4 has Build -1, so Math.Max turns it into 1.4.0.
            return $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
        }

        public static string GetCurrentFileVersion()
        {
            var entryAssembly = GetEntryAssembly();
            var fileVersion = FileVersionInfo.GetVersionInfo(entryAssembly.Location).FileVersion;
            return string.IsNullOrWhiteSpace(fileVersion)
                ? "1.0.0.0"
                : fileVersion!;
        }

        private static Version GetCurrentVersionObject()
        {
            var entryAssembly = GetEntryAssembly();
            var informationalVersion = entryAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Drops build metadata after the first '+': 1.4.2+abc becomes 1.4.2. A suffix like
            // 1.4.2-beta still fails TryParse and falls through to the next source.
            var normalizedInformationalVersion = informationalVersion?.Split('+', 2)[0];

            if (System.Version.TryParse(normalizedInformationalVersion, out var parsedInformationalVersion))
                return parsedInformationalVersion;

            var productVersion = FileVersionInfo.GetVersionInfo(entryAssembly.Location).ProductVersion;
            var normalizedProductVersion = productVersion?.Split('+', 2)[0];

            if (System.Version.TryParse(normalizedProductVersion, out var parsedProductVersion))
                return parsedProductVersion;

            // Last resort: the assembly name's version, or 1.0.0 if even that is null.
            return entryAssembly.GetName().Version ?? new Version(1, 0, 0);
        }

        private static Assembly GetEntryAssembly()
        {
            return Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        }
    }
}
