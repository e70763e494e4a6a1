/*
 * Coordinates a cloud backup restore with two parts: a static gate that blocks new requests while
 * a restore runs and waits for in-flight ones to finish, and an HTTP client that checks backup
 * status, asks for restore approval and streams the backup file to disk. Request handlers call
 * EnterRequest and dispose the returned lease when they finish. BeginAsync raises the flag first,
 * so no new lease is handed out, then polls until the counter reaches zero. Backup and download
 * calls first read the panel status and send a bearer value built from the panel user name, while
 * approval calls send the session identity in the body.
 */
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using PerakendeSatis.Security;

namespace PerakendeSatis.Services;

/// <summary>
/// Geri yukleme sirasinda yeni istekleri reddeder ve geri yukleme
/// baslamadan once aktif isteklerin bitmesini bekler.
/// </summary>
public static class CloudRestoreRuntime
{
    /// <summary>
    /// Written only inside Gate; volatile so reads outside the lock see the latest value.
    /// </summary>
    public static volatile bool Restoring;
    private static readonly object Gate = new();
    private static int requests;
    private sealed class RequestLease : IDisposable { public void Dispose() { lock (Gate) requests--; } }
    /// <summary>
    /// Callers must handle null, which means a restore is running; otherwise the counter rises and
    /// disposing the lease lowers it under the same lock.
    /// </summary>
    public static IDisposable? EnterRequest()
    {
        lock (Gate) { if (Restoring) return null; requests++; return new RequestLease(); }
    }
    public static async Task BeginAsync(CancellationToken token)
    {
        // Setting the flag before waiting makes every later EnterRequest return null while
        // existing leases drain.
        lock (Gate) { if (Restoring) throw new InvalidOperationException("Geri yukleme zaten devam ediyor."); Restoring = true; }
        // On timeout or cancellation the flag is reset so requests resume; on success Restoring
        // stays true and this code never clears it.
        try
        {
            // The counter is checked before each 100 ms delay, and the loop throws after 300
            // delays, which is roughly 30 seconds of waiting.
            for (int i = 0; ; i++)
            {
                lock (Gate) { if (requests == 0) return; }
                if (i >= 300) throw new InvalidOperationException("Aktif islemler bitmedi. Geri yuklemeyi tekrar deneyin.");
                await Task.Delay(100, token);
            }
        }
        catch
        { Restoring = false; throw; }
    }
    /// <summary>
    /// Each semaphore has a single slot, so it works as an async mutex; none of them is acquired in
    /// this class.
    /// </summary>
    public static readonly SemaphoreSlim TransferLock = new(1, 1);
    public static readonly SemaphoreSlim RestoreLock = new(1, 1);
    public static readonly SemaphoreSlim MetadataLock = new(1, 1);
}

public sealed class CloudRestoreRemoteClient
{
    private readonly IHttpClientFactory _factory;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly ServerSessionPayload _session;
    private readonly CloudBackupPanelClient _panel;
    public CloudRestoreRemoteClient(IHttpClientFactory factory,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ServerSessionPayload session,
        CloudBackupPanelClient panel)
    { _factory = factory; _configuration = configuration; _session = session; _panel = panel; }
    /// <summary>
    /// Prefers the stored hash and computes one from HardwareId only when it is blank, treating a
    /// null id as empty.
    /// </summary>
    public string HardwareHash => string.IsNullOrWhiteSpace(_session.HardwareIdHash)
        ? ServerSessionProtector.ComputeHardwareIdHash(_session.HardwareId ?? "")
        : _session.HardwareIdHash!;
    /// <summary>
    /// With protect true this posts to protect-existing and returns null on 404; otherwise it gets
    /// the status and returns null when HasBackup is false. Both modes return null when the panel
    /// is disabled or the body is empty.
    /// </summary>
    public async Task<RemoteBackup?> BackupAsync(string installation, bool protect, CancellationToken token)
    {
        var panel = await _panel.GetStatusAsync(token); if (!panel.Enabled) return null;
        using var client = _factory.CreateClient();
        client.Timeout = TimeSpan.FromSeconds(30);
        using var request = new HttpRequestMessage(protect ? HttpMethod.Post : HttpMethod.Get, ApiUrl(_configuration) + (protect ? "/api/cloud-backups/protect-existing" : "/api/cloud-backups/status?installationId=" + installation));
        request.Headers.Authorization = Bearer(panel.UserName);
        if (protect) request.Content = JsonContent.Create(new { installationId = installation });
        using var response = await client.SendAsync(request, token);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound && protect) return null;
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<RemoteBackup>(token); return result is null || (!protect && !result.HasBackup) ? null : result;
    }
    /// <summary>
    /// submit selects the request or the status endpoint; a missing candidate hash is sent as an
    /// empty string, and an empty response body throws.
    /// </summary>
    public async Task<RestoreApproval> ApprovalAsync(LocalRestoreState state, bool submit, CancellationToken token)
    {
        using var client = _factory.CreateClient();
        client.Timeout = TimeSpan.FromSeconds(20);
        var endpoint = (_configuration["CloudBackup:PanelBaseUrl"] ?? "https://panel.retail-vendor.example").TrimEnd('/');
        using var response = await client.PostAsJsonAsync(endpoint + "/api/cloud-restore/" + (submit ? "request" : "status"),
            new { customerId = _session.CustomerId, userId = _session.UserId, licenseId = _session.LicenseId, programName = _session.ProgramName,
                  hardwareId = _session.HardwareId, hardwareIdHash = HardwareHash, installationId = state.InstallationId, candidateSha256 = state.CandidateSha256 ?? "" }, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<RestoreApproval>(token) ?? throw new HttpRequestException("Geri yukleme onayi okunamadi.");
    }
    public async Task DownloadAsync(LocalRestoreState state, string target, CancellationToken token)
    {
        var panel = await _panel.GetStatusAsync(token); if (!panel.Enabled) throw new InvalidOperationException("Bulut yedek yetkisi kapali.");
        using var client = _factory.CreateClient();
        client.Timeout = TimeSpan.FromMinutes(3);
        using var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl(_configuration) + "/api/cloud-backups/restore-download")
        { Content = JsonContent.Create(new { requestId = state.RequestId, installationId = state.InstallationId, hardwareIdHash = HardwareHash, candidateSha256 = state.CandidateSha256 }) };
        request.Headers.Authorization = Bearer(panel.UserName);
        // Reading only the headers lets the body stream in chunks, so the size limit can stop the
        // transfer early.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // The limit is checked against the declared length here and again against the running
        // total, because the header may be absent.
        if (response.Content.Headers.ContentLength is > 263192576L) throw new InvalidOperationException("Yedek boyutu siniri asildi.");
        // File.Create truncates any existing file at target before the copy starts.
        await using var source = await response.Content.ReadAsStreamAsync(token); await using var destination = File.Create(target); var buffer = new byte[81920]; long size = 0; int read;
        while ((read = await source.ReadAsync(buffer, token)) > 0)
        {
            size += read; if (size > 263192576L) throw new InvalidOperationException("Yedek boyutu siniri asildi.");
            await destination.WriteAsync(buffer.AsMemory(0, read), token);
        }
    }
    /// <summary>
    /// A blank setting, or the one listed base address, falls back to the default API address.
    /// </summary>
    public static string ApiUrl(Microsoft.Extensions.Configuration.IConfiguration configuration)
    { var v = configuration["CloudBackup:ApiBaseUrl"]?.Trim().TrimEnd('/'); return string.IsNullOrEmpty(v) || v.Equals("https://retail-vendor.example", StringComparison.OrdinalIgnoreCase) ? "https://api.retail-vendor.example" : v; }
    /// <summary>
    /// Encodes the user name as unpadded base64url with a u64. prefix; for example, "ab" becomes
    /// YWI= and then u64.YWI.
    /// </summary>
    private static AuthenticationHeaderValue Bearer(string user) => new("Bearer", "u64." + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(user)).TrimEnd('=').Replace('+', '-').Replace('/', '_'));
}
/// <summary>
/// Shape of the JSON response that BackupAsync reads.
/// </summary>
public sealed record RemoteBackup(bool HasBackup, bool HasRecoveryCopy, string? Sha256, long FileSize, DateTime? LastBackupAt);
/// <summary>
/// Shape of the JSON response that ApprovalAsync reads.
/// </summary>
public sealed record RestoreApproval(string? RequestId, string Status, string? BackupSha256, DateTime? ExpiresAt);
