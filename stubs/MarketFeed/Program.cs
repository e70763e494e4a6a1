// Stand-in for the Harem market feed that HaremMarketService reads (Socket.IO over Engine.IO v4, websocket transport).
// Started with the rates to serve, e.g. `--port 7201 --usd 41.20/41.35 --eur 44.10/44.30 --gram 3000/3050` (buy/sell),
// it opens the Engine.IO session, answers the client's namespace connect and sends a price_changed frame every 5 s
// stamped with the current Istanbul time, and pings every 25 s. It listens on 127.0.0.1 only.
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

var port = 7201;
var codes = new Dictionary<string, string> { ["--usd"] = "USDTRY", ["--eur"] = "EURTRY", ["--gram"] = "KULCEALTIN" };
var rates = new Dictionary<string, (string Buy, string Sell)>();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") { port = int.Parse(args[i + 1], CultureInfo.InvariantCulture); continue; }
    if (!codes.TryGetValue(args[i], out var code)) throw new ArgumentException($"Unknown option {args[i]}; use --port, --usd, --eur, --gram.");
    var parts = args[i + 1].Split('/');
    // The client reads invariant decimals with a point, so the values are checked the same way.
    if (parts.Length != 2 || !parts.All(x => decimal.TryParse(x, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) && v > 0))
        throw new ArgumentException($"{args[i]} takes buy/sell, e.g. 41.20/41.35.");
    rates[code] = (parts[0], parts[1]);
}
if (rates.Count == 0) throw new ArgumentException("Give at least one rate, e.g. --usd 41.20/41.35.");

var istanbul = TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");
string PriceFrame()
{
    var tarih = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, istanbul).ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
    var data = rates.ToDictionary(x => x.Key, x => new { alis = x.Value.Buy, satis = x.Value.Sell, tarih });
    return "42" + JsonSerializer.Serialize(new object[] { "price_changed", new { data } });
}

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();
app.UseWebSockets();
app.Map("/socket.io/", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest || context.Request.Query["EIO"] != "4") { context.Response.StatusCode = 400; return; }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var stop = context.RequestAborted;
    try
    {
        var sid = Guid.NewGuid().ToString("N");
        await SendAsync(socket, "0" + JsonSerializer.Serialize(new { sid, upgrades = Array.Empty<string>(), pingInterval = 25000, pingTimeout = 20000, maxPayload = 1000000 }), stop);
        // The client answers the open packet with "40" (connect to the default namespace).
        if (await ReceiveAsync(socket, stop) != "40") { await socket.CloseAsync(WebSocketCloseStatus.ProtocolError, "expected 40", stop); return; }
        await SendAsync(socket, "40" + JsonSerializer.Serialize(new { sid = Guid.NewGuid().ToString("N") }), stop);
        // Later client frames are pongs ("3"); they are read and dropped. Only this loop sends.
        var reader = Task.Run(async () => { while (await ReceiveAsync(socket, stop) is not null) { } }, stop);
        var pingAt = DateTime.UtcNow.AddSeconds(25);
        while (socket.State == WebSocketState.Open && !reader.IsCompleted)
        {
            await SendAsync(socket, PriceFrame(), stop);
            if (DateTime.UtcNow >= pingAt) { await SendAsync(socket, "2", stop); pingAt = DateTime.UtcNow.AddSeconds(25); }
            await Task.Delay(TimeSpan.FromSeconds(5), stop);
        }
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
});
Console.WriteLine($"Market feed stand-in: ws://127.0.0.1:{port}/socket.io/?EIO=4&transport=websocket serving {string.Join(", ", rates.Keys)}");
app.Run();

static Task SendAsync(WebSocket socket, string text, CancellationToken token)
    => socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, token);

static async Task<string?> ReceiveAsync(WebSocket socket, CancellationToken token)
{
    var buffer = new byte[4096];
    using var message = new MemoryStream();
    WebSocketReceiveResult result;
    do
    {
        result = await socket.ReceiveAsync(buffer, token);
        if (result.MessageType == WebSocketMessageType.Close) return null;
        message.Write(buffer, 0, result.Count);
    } while (!result.EndOfMessage);
    return Encoding.UTF8.GetString(message.ToArray());
}
