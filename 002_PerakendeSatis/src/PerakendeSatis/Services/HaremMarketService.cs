/*
 * Keeps an in-memory cache of USD, EUR and gold buy/sell quotes read from a Socket.IO websocket
 * feed, and issues short-lived USD quote offers that a sale can later redeem. ExecuteAsync runs as
 * a hosted loop: it connects, answers the handshake and pings, merges price_changed events into
 * the cache, and on any drop clears the cache and retries after 15 seconds. GetSnapshot returns a
 * copy of the cache and issues or rotates an offer id for the current USD quote. RequireUsd turns
 * that id back into the exact quote that was offered, or throws when the feed is down or stale or
 * the offer has expired. Every shared field is read and written under the gate lock.
 */
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace PerakendeSatis.Services;

public sealed record MarketQuote(string Code, decimal Buy, decimal Sell, string SourceTime);
public sealed record MarketSnapshot(bool Available, string? QuoteId, DateTime? ReceivedAtUtc, IReadOnlyDictionary<string, MarketQuote> Quotes);

public sealed class HaremMarketService : BackgroundService, IMarketRates
{
    // The feed address is the HaremMarket:FeedUrl setting; without it the Harem live feed is used.
    private readonly Uri Feed;
    private readonly ILogger<HaremMarketService> _logger;
    private readonly object gate = new();
    private readonly Dictionary<string, MarketQuote> quotes = new();
    /// <summary>
    /// Offer ids map to the quote shown and its issue time; entries outlive the current offerId and
    /// survive reconnects, so an id shown earlier stays redeemable for up to 10 minutes.
    /// </summary>
    private readonly Dictionary<string, (MarketQuote Quote, DateTime CreatedAtUtc)> offers = new();
    private DateTime? receivedAt;
    /// <summary>
    /// Set only by frames that carry USD, unlike receivedAt, which any frame updates.
    /// </summary>
    private DateTime? usdReceivedAt;
    private bool connected;
    private string? offerId;
    public HaremMarketService(ILogger<HaremMarketService> logger, IConfiguration configuration)
    {
        _logger = logger;
        Feed = new(configuration["HaremMarket:FeedUrl"] ?? "wss://hrmsocketonly.haremaltin.com/socket.io/?EIO=4&transport=websocket");
    }
    public MarketSnapshot GetSnapshot()
    {
        lock (gate)
        {
            // A null usdReceivedAt compares false, so quotes only count as available once USD has
            // arrived within 50 seconds and its source time passes IsFreshSource.
            var available = connected && usdReceivedAt > DateTime.UtcNow.AddSeconds(-50) && quotes.TryGetValue("USD", out var usd) && IsFreshSource(usd.SourceTime, DateTime.UtcNow);
            // A new id is issued when none exists, the old one was pruned, it is over 2 minutes
            // old, or the USD quote changed by record value equality; an unchanged quote therefore
            // still gets a new id every 2 minutes.
            if (available && (offerId is null || !offers.TryGetValue(offerId, out var offer) || offer.CreatedAtUtc < DateTime.UtcNow.AddMinutes(-2) || offer.Quote != quotes["USD"]))
            {
                // Pruning happens only when a new id is issued, and drops offers that RequireUsd
                // would reject anyway.
                foreach (var stale in offers.Where(x => x.Value.CreatedAtUtc < DateTime.UtcNow.AddMinutes(-10)).Select(x => x.Key).ToArray()) offers.Remove(stale);
                offerId = Guid.NewGuid().ToString("N");
                offers[offerId] = (quotes["USD"], DateTime.UtcNow);
            }
            // The quote id is withheld when quotes are unavailable, and the dictionary is copied
            // so later feed updates do not change what the caller holds.
            return new(available, available ? offerId : null, receivedAt, new Dictionary<string, MarketQuote>(quotes));
        }
    }
    public MarketQuote RequireUsd(string quoteId)
    {
        lock (gate)
        {
            // Any offer under 10 minutes old is accepted, not only the current offerId, but the
            // feed must be live and the offered quote's source time must still be fresh.
            if (!connected || !usdReceivedAt.HasValue || usdReceivedAt <= DateTime.UtcNow.AddSeconds(-50) || string.IsNullOrWhiteSpace(quoteId) || !offers.TryGetValue(quoteId, out var offer) || offer.CreatedAtUtc < DateTime.UtcNow.AddMinutes(-10) || !IsFreshSource(offer.Quote.SourceTime, DateTime.UtcNow))
                throw new InvalidOperationException("Gecerli Harem USD kuru yok veya teklifin suresi doldu. Kur fiyatlarini yenileyin.");
            return offer.Quote;
        }
    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            using var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("Origin", "https://canlipiyasalar.haremaltin.com");
            try
            {
                using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken))
                {
                    // Connecting is capped at 8 seconds; the linked token also ends the attempt on
                    // shutdown.
                    connectTimeout.CancelAfter(TimeSpan.FromSeconds(8));
                    await socket.ConnectAsync(Feed, connectTimeout.Token);
                }
                // Quotes stay empty until the first event, so availability still waits for USD
                // data.
                lock (gate) connected = true;
                while (socket.State == WebSocketState.Open && !stoppingToken.IsCancellationRequested)
                {
                    string? text;
                    using (var receiveTimeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken))
                    {
                        // If nothing arrives for 45 seconds, the receive is cancelled, the
                        // exception is caught below, and the service reconnects.
                        receiveTimeout.CancelAfter(TimeSpan.FromSeconds(45));
                        text = await ReceiveAsync(socket, receiveTimeout.Token);
                    }
                    // A null result means the server sent a close frame.
                    if (text is null) break;
                    lock (gate) receivedAt = DateTime.UtcNow;
                    // Engine.IO packet types: 0 opens the session and is answered with 40
                    // (Socket.IO connect), 2 is a ping echoed back as 3 with the same payload, and
                    // 42 carries an event; all other packets are ignored.
                    if (text.StartsWith('0')) { await SendAsync(socket, "40", stoppingToken); continue; }
                    if (text.StartsWith('2')) { await SendAsync(socket, "3" + text[1..], stoppingToken); continue; }
                    if (!text.StartsWith("42", StringComparison.Ordinal)) continue;
                    var next = ParseQuotes(text[2..]);
                    lock (gate)
                    {
                        // Merging rather than replacing keeps codes that a partial event did not
                        // include.
                        foreach (var quote in next) quotes[quote.Key] = quote.Value;
                        if (next.ContainsKey("USD")) usdReceivedAt = DateTime.UtcNow;
                    }
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or JsonException or InvalidDataException)
            {
                // Cancellation during shutdown is not logged, since it is expected.
                if (!stoppingToken.IsCancellationRequested) _logger.LogWarning("Harem kur baglantisi kesildi: {Error}", ex.GetType().Name);
            }
            finally
            {
                // Clearing on every exit means no quote is served while disconnected; issued
                // offers are kept, but RequireUsd fails while connected is false.
                lock (gate) { connected = false; quotes.Clear(); offerId = null; usdReceivedAt = null; }
            }
            // A stop request during the 15-second retry wait ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
    public static bool IsFreshSource(string sourceTime, DateTime utcNow)
    {
        // An unparseable source time counts as stale.
        if (!DateTime.TryParseExact(sourceTime, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) return false;
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul");
        // Feed times are Istanbul wall-clock times and are converted to UTC before they are
        // compared.
        var source = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(parsed, DateTimeKind.Unspecified), timeZone);
        // Accepts source times from 15 minutes before to 2 minutes after now; with utcNow at 10:00
        // the window is 09:45 to 10:02.
        return source >= utcNow.AddMinutes(-15) && source <= utcNow.AddMinutes(2);
    }
    public static Dictionary<string, MarketQuote> ParseQuotes(string payload)
    {
        var result = new Dictionary<string, MarketQuote>();
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        // Only a payload shaped like ["price_changed", {"data": {...}}] yields quotes; any other
        // shape returns an empty dictionary, while malformed JSON throws JsonException, which the
        // loop treats as a disconnect.
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() < 2 || root[0].ValueKind != JsonValueKind.String || root[0].GetString() != "price_changed" || root[1].ValueKind != JsonValueKind.Object || !root[1].TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return result;
        foreach (var item in new[] { ("USDTRY", "USD"), ("EURTRY", "EUR"), ("KULCEALTIN", "GRAM") })
        {
            // Prices may be JSON strings or numbers because ToString covers both;
            // AllowDecimalPoint rejects signs and thousands separators, and zero prices or a bad
            // date skip only that row.
            if (data.TryGetProperty(item.Item1, out var row) && row.ValueKind == JsonValueKind.Object && row.TryGetProperty("alis", out var b) && row.TryGetProperty("satis", out var s) && row.TryGetProperty("tarih", out var t) && t.ValueKind == JsonValueKind.String &&
                decimal.TryParse(b.ToString(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var buy) && buy > 0 && decimal.TryParse(s.ToString(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var sell) && sell > 0 &&
                DateTime.TryParseExact(t.GetString()!, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) result[item.Item2] = new(item.Item2, buy, sell, t.GetString()!);
        }
        return result;
    }
    private static Task SendAsync(ClientWebSocket socket, string text, CancellationToken token) => socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, token);
    private static async Task<string?> ReceiveAsync(ClientWebSocket socket, CancellationToken token)
    {
        // Frames are read in 8 KB chunks and joined until EndOfMessage.
        var buffer = new byte[8192]; using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            // A binary frame or a message over 256 KB throws InvalidDataException, which forces a
            // reconnect.
            if (result.MessageType != WebSocketMessageType.Text || message.Length + result.Count > 256 * 1024) throw new InvalidDataException("Kur paketi gecersiz.");
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }
}
