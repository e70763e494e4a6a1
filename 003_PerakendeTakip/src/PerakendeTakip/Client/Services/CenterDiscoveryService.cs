using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PerakendeTakip.Client.Models;

namespace PerakendeTakip.Client.Services;

/// <summary>
/// Finds centers by asking each candidate host for GET /api/connection/status on the center port.
/// Without a host list the candidates are the /24 networks of this PC's IPv4 addresses. A host that
/// does not answer, or answers with an error, is skipped; a cancel from the caller propagates.
/// </summary>
public sealed class CenterDiscoveryService
{
    public const int DefaultPort = 7047;
    private const int MaxParallelProbes = 64;

    private readonly HttpClient _httpClient;
    private readonly JsonSerializerOptions _serializerOptions = new(JsonSerializerDefaults.Web);
    private readonly IReadOnlyList<string>? _hosts;
    private readonly int _port;

    public CenterDiscoveryService()
        : this(null, DefaultPort)
    {
    }

    public CenterDiscoveryService(IReadOnlyList<string>? hosts, int port)
    {
        _hosts = hosts;
        _port = port;

        _httpClient = new HttpClient(new HttpClientHandler())
        {
            Timeout = TimeSpan.FromSeconds(2)
        };
    }

    public async Task<IReadOnlyList<MerkezModel>> DiscoverAsync(CancellationToken cancellationToken)
    {
        var hosts = _hosts ?? GetLanHosts();
        using var gate = new SemaphoreSlim(MaxParallelProbes);

        var probes = hosts.Select(async host =>
        {
            await gate.WaitAsync(cancellationToken);
            try
            {
                return await ProbeAsync($"http://{host}:{_port}", host, cancellationToken);
            }
            finally
            {
                gate.Release();
            }
        });

        var centers = await Task.WhenAll(probes);
        return centers.OfType<MerkezModel>().ToList();
    }

    /// <summary>
    /// The center names its fields differently (machineName, requestUrl, selectedIp, status,
    /// appVersion, databaseProvider), so they are mapped here one by one.
    /// </summary>
    private async Task<MerkezModel?> ProbeAsync(string baseUrl, string host, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClient.GetAsync(baseUrl + "/api/connection/status", cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var status = await JsonSerializer.DeserializeAsync<CenterStatusResponse>(stream, _serializerOptions, cancellationToken);
            if (status is null)
            {
                return null;
            }

            return new MerkezModel
            {
                SunucuAdi = status.MachineName ?? string.Empty,
                BaseUrl = string.IsNullOrWhiteSpace(status.RequestUrl) ? baseUrl : status.RequestUrl.TrimEnd('/'),
                IpAdres = string.IsNullOrWhiteSpace(status.SelectedIp) ? host : status.SelectedIp,
                Durum = status.Status ?? string.Empty,
                Version = status.AppVersion,
                Application = status.DatabaseProvider
            };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The probe timeout, not the caller.
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The first IPv4 address of this PC, sent with the connection request; empty when there is
    /// none, and the center then takes the address the request came from.
    /// </summary>
    public static string GetLocalIpAddress()
    {
        return GetLocalIPv4Addresses().FirstOrDefault()?.ToString() ?? string.Empty;
    }

    private static IReadOnlyList<string> GetLanHosts()
    {
        var hosts = new List<string>();
        foreach (var address in GetLocalIPv4Addresses())
        {
            var bytes = address.GetAddressBytes();
            for (var last = 1; last < 255; last++)
            {
                var host = $"{bytes[0]}.{bytes[1]}.{bytes[2]}.{last}";
                if (!hosts.Contains(host))
                {
                    hosts.Add(host);
                }
            }
        }

        // With no network, a center on this PC can still be found.
        return hosts.Count == 0 ? new[] { "localhost" } : hosts;
    }

    private static IEnumerable<IPAddress> GetLocalIPv4Addresses()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(x => x.GetIPProperties().UnicastAddresses)
            .Select(x => x.Address)
            .Where(x => x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x));
    }

    private sealed class CenterStatusResponse
    {
        public string? MachineName { get; set; }

        public string? RequestUrl { get; set; }

        public string? SelectedIp { get; set; }

        public string? Status { get; set; }

        public string? AppVersion { get; set; }

        public string? DatabaseProvider { get; set; }
    }
}
