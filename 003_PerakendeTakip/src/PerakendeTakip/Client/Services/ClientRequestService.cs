using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PerakendeTakip.Client.Models;

namespace PerakendeTakip.Client.Services;

/// <summary>
/// Files the access request with POST {center}/api/client/request. The center answers
/// {message, requestCode, status}, or 400 {error}; both are turned into BaglantiTalepSonucModel.
/// A timeout or a failed connection sets MerkezCevapVermedi; a cancel from the caller propagates.
/// </summary>
public sealed class ClientRequestService
{
    private readonly HttpClient _httpClient;
    private readonly JsonSerializerOptions _serializerOptions = new(JsonSerializerDefaults.Web);

    public ClientRequestService()
    {
        _httpClient = new HttpClient(new HttpClientHandler())
        {
            Timeout = TimeSpan.FromSeconds(8)
        };
    }

    public async Task<BaglantiTalepSonucModel> SendAsync(string centerBaseUrl, BaglantiTalepModel request, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClient.PostAsJsonAsync(
                centerBaseUrl.TrimEnd('/') + "/api/client/request",
                request,
                _serializerOptions,
                cancellationToken);

            var reply = await ReadReplyAsync(response, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                return new BaglantiTalepSonucModel
                {
                    Basarili = true,
                    Mesaj = reply?.Message ?? "Baglanti talebi gonderildi."
                };
            }

            return new BaglantiTalepSonucModel
            {
                Basarili = false,
                Mesaj = reply?.Error ?? reply?.Message ?? $"Baglanti talebi alinmadi. HTTP {(int)response.StatusCode}"
            };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new BaglantiTalepSonucModel { MerkezCevapVermedi = true, Mesaj = "Merkez cevap vermedi." };
        }
        catch (HttpRequestException)
        {
            return new BaglantiTalepSonucModel { MerkezCevapVermedi = true, Mesaj = "Merkeze erisilemiyor." };
        }
    }

    /// <summary>
    /// A body that is not JSON (a proxy page, say) gives null, and the caller falls back to the
    /// HTTP status.
    /// </summary>
    private async Task<CenterReply?> ReadReplyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            return await JsonSerializer.DeserializeAsync<CenterReply>(stream, _serializerOptions, cancellationToken);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed class CenterReply
    {
        public string? Message { get; set; }

        public string? Error { get; set; }
    }
}
