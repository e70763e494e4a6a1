using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PerakendeTakip.Client.Tests;

/// <summary>
/// Loopback stand-in of the 002 center until the tests run against the real server: it answers
/// in the JSON shapes of ClientConnectionController and PairingController.Resolve, and serves a
/// relay path (/api/relay/{centerId}/...) as the center itself.
/// </summary>
public sealed class FakeCenter : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, (string Status, string? Role)> _requests = new();

    public FakeCenter()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        BaseUrl = $"http://127.0.0.1:{Port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int Port { get; }

    public string BaseUrl { get; }

    public void Approve(string requestCode, string role) => _requests[requestCode] = ("Onaylandi", role);

    public void Delete(string requestCode) => _requests.TryRemove(requestCode, out _);

    public async Task<string> WaitForRequestAsync()
    {
        await Wait.Until(() => !_requests.IsEmpty);
        return _requests.Keys.Single();
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            var (status, body) = Answer(context.Request);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(body));
            context.Response.Close();
        }
    }

    private (int Status, object Body) Answer(HttpListenerRequest request)
    {
        var path = Regex.Replace(request.Url!.AbsolutePath, "^/api/relay/[^/]+", string.Empty);
        const string statusPath = "/api/client/request/status/";

        if (path == "/api/connection/status")
        {
            return (200, new { machineName = "MERKEZ-PC", requestUrl = BaseUrl, selectedIp = "127.0.0.1", status = "Hazir", appVersion = "1.0.0.0", databaseProvider = "PerakendeTakip" });
        }

        if (path == "/api/client/request" && request.HttpMethod == "POST")
        {
            var code = ((string?)JsonNode.Parse(request.InputStream)!["requestCode"])?.Trim();
            if (string.IsNullOrEmpty(code))
            {
                return (400, new { error = "RequestCode zorunludur." });
            }

            _requests.TryAdd(code, ("Bekliyor", null));
            return (200, new { message = "Baglanti talebi alindi.", requestCode = code, status = _requests[code].Status });
        }

        if (path.StartsWith(statusPath))
        {
            var code = Uri.UnescapeDataString(path[statusPath.Length..]);
            if (!_requests.TryGetValue(code, out var found))
            {
                return (200, new { requestCode = code, status = "Bulunamadi", approvedRole = (string?)null, message = "Talep bulunamadi." });
            }

            var message = found.Status == "Bekliyor" ? "Merkez onayi bekleniyor." : $"Talep onaylandi. Rol: {found.Role}";
            return (200, new { requestCode = code, status = found.Status, approvedRole = found.Role, message });
        }

        if (path == "/api/client/service-records")
        {
            return (200, new[] { new { id = 7, servisNo = "SRV-00007", musteriAdi = "Ayse", cihazAdi = "Telefon", sikayet = "Ekran", durum = "Beklemede", girisTarihi = new DateTime(2025, 1, 2), teslimTarihi = (DateTime?)null } });
        }

        if (path == "/api/pairing/resolve/123456")
        {
            return (200, new { success = true, message = "Merkez bilgisi bulundu.", pairCode = "123456", centerId = "center-1", centerName = "MERKEZ-PC", remoteBaseUrl = BaseUrl + "/api/relay/center-1", application = "PerakendeTakip", isRateLimited = false });
        }

        if (path.StartsWith("/api/pairing/resolve/"))
        {
            return (404, new { success = false, message = "Pairing kodu bulunamadi.", isRateLimited = false });
        }

        return (404, new { });
    }
}

public static class Wait
{
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 250 && !condition(); i++)
        {
            await Task.Delay(20);
        }

        Assert.True(condition());
    }
}
