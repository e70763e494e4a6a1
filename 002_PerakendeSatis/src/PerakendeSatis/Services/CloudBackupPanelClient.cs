/*
 * Queries and submits a cloud backup request to a panel service on behalf of the current session.
 * Both public calls use one private sender that differs only by the action path segment and the
 * consent flag. The sender posts the session identity as JSON to a URL built from configuration,
 * with a built-in default when the setting is missing. It returns the parsed state only after
 * checking the HTTP status, the JSON body and the consistency of the state, and throws
 * HttpRequestException on any failure.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using PerakendeSatis.Security;

namespace PerakendeSatis.Services;

/// <summary>Lisans paneli üzerinden bulut yedek iznini sorgular ve talep eder.</summary>
public sealed class CloudBackupPanelClient(
    IHttpClientFactory factory,
    IConfiguration configuration,
    ServerSessionPayload session)
{
    public Task<CloudBackupPanelState> GetStatusAsync(CancellationToken token)
        => SendAsync("status", false, token);

    public Task<CloudBackupPanelState> SubmitAsync(CancellationToken token)
        => SendAsync("request", true, token);

    private async Task<CloudBackupPanelState> SendAsync(string action, bool consent, CancellationToken token)
    {
        // Trailing slashes are trimmed so the joined endpoint path has exactly one slash.
        var baseUrl = (configuration["CloudBackup:PanelBaseUrl"] ?? "https://panel.lisans-paneli.example").TrimEnd('/');
        using var client = factory.CreateClient();
        // The 15-second limit covers the whole request; when it runs out, HttpClient throws
        // TaskCanceledException, not the HttpRequestException used below.
        client.Timeout = TimeSpan.FromSeconds(15);

        using var response = await client.PostAsJsonAsync(
            baseUrl + "/api/cloud-backup/" + action,
            new
            {
                session.CustomerId, session.UserId, session.LicenseId, session.ProgramName, session.HardwareId,
                HardwareIdHash = string.IsNullOrWhiteSpace(session.HardwareIdHash)
                    ? ServerSessionProtector.ComputeHardwareIdHash(session.HardwareId ?? "")
                    : session.HardwareIdHash,
                consent
            },
            token);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Lisans paneli ile bulut yedek baglantisi kurulamadi (HTTP {(int)response.StatusCode}).");
        CloudBackupPanelState? state;
        try { state = await response.Content.ReadFromJsonAsync<CloudBackupPanelState>(token); }
        catch (JsonException ex) { throw new HttpRequestException("Lisans panelinin bulut yedek yaniti okunamadi.", ex); }
        // The state is rejected unless Success is true and Status is one of the five listed names;
        // Enabled is only accepted with Approved and a non-blank UserName, so Enabled with Pending
        // fails.
        if (state?.Success != true || state.Status is not ("None" or "Pending" or "Approved" or "Rejected" or "Disabled")
            || (state.Enabled && (state.Status != "Approved" || string.IsNullOrWhiteSpace(state.UserName))))
            throw new HttpRequestException("Lisans panelinden gecerli bulut yedek onayi alinamadi.");
        return state;
    }
}
