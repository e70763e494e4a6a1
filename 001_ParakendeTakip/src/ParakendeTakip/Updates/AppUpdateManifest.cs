namespace ParakendeTakip.Updates
{
    /// <summary>
    /// The update source's manifest: the newest version, its notes and the zip package address
    /// (absolute, or relative to the update source).
    /// </summary>
    public class AppUpdateManifest
    {
        public string Version { get; set; } = string.Empty;
        public string? Notes { get; set; }
        public string? DownloadUrl { get; set; }
    }

    public class UpdateCheckResult
    {
        public bool Success { get; set; }
        public bool IsUpdateAvailable { get; set; }
        public AppUpdateManifest? Manifest { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class UpdateDownloadResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public string? FilePath { get; set; }
    }

    public class UpdateExtractResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public string? ExtractedPath { get; set; }
    }
}
