using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PerakendeTakip.Client.Models;

namespace PerakendeTakip.Client.Services;

/// <summary>
/// Asks GET {center}/api/client/request/status/{requestCode} until the center decides. Onaylandi,
/// Reddedildi and Bulunamadi end the wait; the center rejects a request by deleting it, so the
/// client then reads Bulunamadi. Cancelling the token stops the polling.
/// </summary>
public sealed class ClientRequestPollingService
{
    private readonly HttpClient _httpClient;
    private readonly JsonSerializerOptions _serializerOptions = new(JsonSerializerDefaults.Web);

    public ClientRequestPollingService()
    {
        _httpClient = new HttpClient(new HttpClientHandler())
        {
            Timeout = TimeSpan.FromSeconds(8)
        };
    }

    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(3);

    public static bool IsFinal(string status) => status is "Onaylandi" or "Reddedildi" or "Bulunamadi";

    /// <summary>
    /// The reply fields (requestCode, status, approvedRole, message) match TalepDurumModel. The
    /// body is read whatever the status code, since the center's 400 has the same shape.
    /// </summary>
    public async Task<TalepDurumModel> GetStatusAsync(string centerBaseUrl, string requestCode, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(
            centerBaseUrl.TrimEnd('/') + "/api/client/request/status/" + Uri.EscapeDataString(requestCode),
            cancellationToken);

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var status = await JsonSerializer.DeserializeAsync<TalepDurumModel>(stream, _serializerOptions, cancellationToken);
        return status ?? throw new HttpRequestException($"Talep durumu okunamadi. HTTP {(int)response.StatusCode}");
    }

    /// <summary>
    /// Every reply that is not final, and every poll that fails, is handed to onStatus and asked
    /// again after Interval. onStatus runs on the caller's context.
    /// </summary>
    public async Task<TalepDurumModel> WaitForDecisionAsync(
        string centerBaseUrl,
        string requestCode,
        Action<TalepDurumModel>? onStatus,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            TalepDurumModel status;
            try
            {
                status = await GetStatusAsync(centerBaseUrl, requestCode, cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested &&
                                       ex is HttpRequestException or JsonException or OperationCanceledException)
            {
                status = new TalepDurumModel
                {
                    RequestCode = requestCode,
                    Message = "Merkeze erisilemiyor, tekrar deneniyor."
                };
            }

            if (IsFinal(status.Status))
            {
                return status;
            }

            onStatus?.Invoke(status);
            await Task.Delay(Interval, cancellationToken);
        }
    }
}
