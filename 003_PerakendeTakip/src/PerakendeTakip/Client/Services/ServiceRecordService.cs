/*
 * Fetches the service record list from a center's /api/client/service-records endpoint. It catches
 * nothing: a non-success status throws HttpRequestException, and timeouts, network failures and
 * JSON errors all reach the caller.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PerakendeTakip.Client.Models;

namespace PerakendeTakip.Client.Services;

public sealed class ServiceRecordService
{
    private readonly HttpClient _httpClient;
    private readonly JsonSerializerOptions _serializerOptions = new(JsonSerializerDefaults.Web);

    public ServiceRecordService()
    {
        _httpClient = new HttpClient(new HttpClientHandler())
        {
            Timeout = TimeSpan.FromSeconds(8)
        };
    }

    public async Task<IReadOnlyList<ServiceRecordListItemModel>> GetAsync(string centerBaseUrl, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(centerBaseUrl.TrimEnd('/') + "/api/client/service-records", cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var records = await JsonSerializer.DeserializeAsync<List<ServiceRecordListItemModel>>(stream, _serializerOptions, cancellationToken);
        // A body of literal null deserializes to null, which is returned as an empty list.
        return records ?? new List<ServiceRecordListItemModel>();
    }
}
