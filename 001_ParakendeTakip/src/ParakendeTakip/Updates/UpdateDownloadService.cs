/*
 * Fetches the update package named in the manifest and unpacks it, as two steps the caller runs in
 * order. DownloadAsync writes the zip to a fixed folder under the temp path and returns its path.
 * ZipExtractAsync takes that path and unpacks the zip into a folder beside it. Both methods report
 * failure through their result objects instead of throwing.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;

namespace ParakendeTakip.Updates
{
    /// <summary>
    /// Downloads the manifest's zip into the temp folder and unpacks it beside the zip; applying the
    /// update is left to the user.
    /// </summary>
    public class UpdateDownloadService
    {
        private readonly HttpClient _httpClient;

        public UpdateDownloadService(HttpClient? httpClient = null)
        {
            // The default client uses the same update server as UpdateCheckService, but allows ten
            // minutes instead of ten seconds, for the package download.
            _httpClient = httpClient ?? new HttpClient
            {
                BaseAddress = new Uri(UpdateCheckService.BaseUrl),
                Timeout = TimeSpan.FromMinutes(10)
            };
        }

        public async Task<UpdateDownloadResult> DownloadAsync(AppUpdateManifest manifest)
        {
            // The version is parsed here only to name the file; a manifest without a URL or with
            // an unparsable version is rejected before anything is written.
            if (string.IsNullOrWhiteSpace(manifest.DownloadUrl) || !Version.TryParse(manifest.Version?.Trim(), out var version))
            {
                return new UpdateDownloadResult { ErrorMessage = "Guncelleme paketi adresi bulunamadi." };
            }

            try
            {
                string folder = Path.Combine(Path.GetTempPath(), "PerakendeTakip", "updates");
                Directory.CreateDirectory(folder);
                // The parsed Version prints in normalised form, so a manifest version of " 2.1.0 "
                // gives PerakendeTakip-2.1.0.zip. Downloading the same version again overwrites
                // the earlier file through File.Create.
                string filePath = Path.Combine(folder, $"PerakendeTakip-{version}.zip");

                // ResponseHeadersRead lets the status be checked first and the body be streamed to
                // disk without buffering the whole package in memory. A relative DownloadUrl
                // resolves against the base address.
                using var response = await _httpClient.GetAsync(manifest.DownloadUrl.Trim(), HttpCompletionOption.ResponseHeadersRead);
                if (!response.IsSuccessStatusCode)
                {
                    return new UpdateDownloadResult { ErrorMessage = $"Guncelleme paketi indirilemedi (HTTP {(int)response.StatusCode})." };
                }

                // Both streams are disposed before the result is returned, so the zip is complete
                // and closed by the time ZipExtractAsync opens it.
                await using (var source = await response.Content.ReadAsStreamAsync())
                await using (var target = File.Create(filePath))
                {
                    await source.CopyToAsync(target);
                }

                return new UpdateDownloadResult { Success = true, FilePath = filePath };
            }
            catch (Exception ex)
            {
                return new UpdateDownloadResult { ErrorMessage = "Guncelleme paketi indirilemedi: " + ex.Message };
            }
        }

        public async Task<UpdateExtractResult> ZipExtractAsync(AppUpdateManifest manifest, string zipPath)
        {
            try
            {
                // The target is the zip path without its extension, for example the folder
                // updates\PerakendeTakip-2.1.0 next to PerakendeTakip-2.1.0.zip.
                string extractedPath = Path.Combine(
                    Path.GetDirectoryName(zipPath)!,
                    Path.GetFileNameWithoutExtension(zipPath));
                // An earlier extraction of the same version is removed first, because
                // ExtractToDirectory throws when a file it would write already exists.
                if (Directory.Exists(extractedPath))
                {
                    Directory.Delete(extractedPath, true);
                }

                // Runs on a worker thread, so the caller's thread is not blocked while the archive
                // is unpacked.
                await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, extractedPath));
                return new UpdateExtractResult { Success = true, ExtractedPath = extractedPath };
            }
            catch (Exception ex)
            {
                return new UpdateExtractResult { ErrorMessage = "Guncelleme paketi acilamadi: " + ex.Message };
            }
        }
    }
}
