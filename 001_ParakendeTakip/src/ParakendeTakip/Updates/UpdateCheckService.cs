/*
 * Fetches the update manifest from the update server and compares its version with the running
 * program's, returning the manifest so a download can follow. When no HttpClient is passed, it
 * builds one with the update server as base address and a ten-second timeout, so a slow server
 * delays start-up by at most that long.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using ParakendeTakip.Services;

namespace ParakendeTakip.Updates
{
    public class UpdateCheckService
    {
        /// <summary>
        /// Internal so that UpdateDownloadService can give its default client the same server;
        /// ManifestPath is resolved relative to it.
        /// </summary>
        internal const string BaseUrl = "https://updates.license-portal.example";
        const string ManifestPath = "/perakendetakip/manifest.json";

        private readonly HttpClient _httpClient;

        public UpdateCheckService(HttpClient? httpClient = null)
        {
            _httpClient = httpClient ?? new HttpClient
            {
                BaseAddress = new Uri(BaseUrl),
                Timeout = TimeSpan.FromSeconds(10)
            };
        }

        /// <summary>
        /// Never throws: any failure gives Success=false, and start-up then goes on without an update.
        /// An update is available when the manifest's version is newer than this program's.
        /// </summary>
        public async Task<UpdateCheckResult> CheckForUpdatesAsync()
        {
            try
            {
                var manifest = await _httpClient.GetFromJsonAsync<AppUpdateManifest>(ManifestPath);
                // A missing manifest and a version text that Version cannot parse both give
                // Success=false; for example, "1.2" parses but "v1.2" does not.
                if (manifest == null || !Version.TryParse(manifest.Version?.Trim(), out var latestVersion))
                {
                    return new UpdateCheckResult { ErrorMessage = "Guncelleme bilgisi okunamadi." };
                }

                // Version compares each part numerically, so 1.10.0 counts as newer than 1.9.0,
                // which a string comparison would get wrong. If the current version cannot be
                // parsed, Parse throws and the catch turns that into an error result.
                var currentVersion = Version.Parse(AppVersionService.GetCurrentVersion());
                return new UpdateCheckResult
                {
                    Success = true,
                    IsUpdateAvailable = latestVersion > currentVersion,
                    Manifest = manifest
                };
            }
            catch (Exception ex)
            {
                return new UpdateCheckResult { ErrorMessage = "Guncelleme kontrol edilemedi: " + ex.Message };
            }
        }
    }
}
