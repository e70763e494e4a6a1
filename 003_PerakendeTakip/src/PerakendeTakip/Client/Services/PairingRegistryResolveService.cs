/*
 * Turns a pairing code into a center's connection details by calling a registry's HTTP endpoint.
 * ResolveAsync checks the code and the base URL, then sends a GET to
 * {base}/api/pairing/resolve/{code}. It returns the parsed result only when the status succeeds,
 * Success is true and RemoteBaseUrl is set. Every other outcome becomes a result with Success
 * false and a Turkish message. The only exception that reaches the caller is an
 * OperationCanceledException thrown after the caller's token was cancelled.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PerakendeTakip.Client.Models;

namespace PerakendeTakip.Client.Services;

public sealed class PairingRegistryResolveService
{
    public const string DefaultRegistryBaseUrl = "https://apirem.registry.example";

    private readonly HttpClient _httpClient;
    private readonly JsonSerializerOptions _serializerOptions = new(JsonSerializerDefaults.Web);

    public PairingRegistryResolveService()
    {
        // If the 8-second timeout expires, the request throws OperationCanceledException while the
        // caller's token is still uncancelled. That case is reported as the "cevap vermedi"
        // message.
        _httpClient = new HttpClient(new HttpClientHandler())
        {
            Timeout = TimeSpan.FromSeconds(8)
        };
    }

    public async Task<PairingResolveResult> ResolveAsync(string registryBaseUrl, string pairCode, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(pairCode))
        {
            return Fail("Pairing kodu zorunludur.");
        }

        if (!TryNormalizeRegistryBaseUrl(registryBaseUrl, out var normalizedRegistryBaseUrl))
        {
            return Fail("ApiRem adresi gecersiz.");
        }

        try
        {
            // The code is trimmed and escaped before use. For example, " AB 12 " becomes AB%2012
            // in the path.
            using var response = await _httpClient.GetAsync(
                normalizedRegistryBaseUrl + "/api/pairing/resolve/" + Uri.EscapeDataString(pairCode.Trim()),
                cancellationToken);

            // The body is parsed whatever the status is, so an error response's Message can be
            // shown. An empty or malformed body throws JsonException, which the general catch
            // handles.
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var result = await JsonSerializer.DeserializeAsync<PairingResolveResult>(
                stream,
                _serializerOptions,
                cancellationToken);

            if (!response.IsSuccessStatusCode || result?.Success != true)
            {
                return Fail(result?.Message ?? $"Pairing kodu cozulmedi. HTTP {(int)response.StatusCode}");
            }

            if (string.IsNullOrWhiteSpace(result.RemoteBaseUrl))
            {
                return Fail("Pairing bulundu ancak uzak baglanti adresi donmedi.");
            }

            // The trailing slash is removed so callers can append paths starting with "/".
            result.RemoteBaseUrl = result.RemoteBaseUrl.TrimEnd('/');
            return result;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Fail("ApiRem cevap vermedi.");
        }
        catch (HttpRequestException)
        {
            return Fail("ApiRem erisilemiyor.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Fail("Pairing kodu cozulurken hata olustu.");
        }
    }

    private static bool TryNormalizeRegistryBaseUrl(string? value, out string normalized)
    {
        normalized = string.Empty;
        var raw = string.IsNullOrWhiteSpace(value) ? DefaultRegistryBaseUrl : value.Trim();
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        normalized = uri.ToString().TrimEnd('/');
        return true;
    }

    private static PairingResolveResult Fail(string message)
    {
        return new PairingResolveResult
        {
            Success = false,
            Message = message
        };
    }
}
