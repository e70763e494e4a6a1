/*
 * Exercises phone pairing end to end. A six-digit local code is scraped from the settings page and
 * posted to the pair endpoint of the mobile or remote API. The returned access token is then sent
 * as a cookie on every later call. The tests also cover code expiry and replacement after wrong
 * tries, the pairing registry's lockout with Retry-After, and a relay path where a phone reaches
 * the shop through the registry server. Phone clients run with HandleCookies off, so the cookie
 * header added by UseTokenAsync is the only cookie they send.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace PerakendeSatis.Tests;

public class MobileTests
{
    /// <summary>
    /// If the settings page shows no code, the match fails and Groups[1].Value is an empty string.
    /// The pair call is then made with an empty code.
    /// </summary>
    private static string LocalCode(string page) => Regex.Match(page, "Eslestirme Kodu:</strong>\\s*<span class=\"fs-5 ms-2\">(\\d{6})</span>").Groups[1].Value;

    /// <summary>
    /// The device fingerprint is always tel-1. The settings page later removes the paired device by
    /// that same fingerprint.
    /// </summary>
    private static Task<HttpResponseMessage> PairAsync(HttpClient phone, string api, string code)
        => phone.PostAsJsonAsync($"{api}/pair", new { pairingCode = code, deviceFingerprint = "tel-1", deviceName = "Kasa Telefonu", appId = "app" });

    /// <summary>Pairs and keeps the access token as the cookie the token check reads.</summary>
    private static async Task UseTokenAsync(HttpClient phone, HttpResponseMessage paired)
    {
        Assert.Equal(HttpStatusCode.OK, paired.StatusCode);
        var token = (await paired.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accessToken").GetString();
        // The cookie header is added by hand because phone clients have cookie handling off. Every
        // later request on this client carries the token.
        phone.DefaultRequestHeaders.Add("Cookie", $"PerakendeMobileToken={token}");
    }

    private static async Task<string> MessageAsync(HttpResponseMessage response)
        => (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString()!;

    [Fact]
    public async Task PhonePairsWithSettingsCode_UsesTheApi_AndIsRefusedOnceRemovedOnTheSettingsPage()
    {
        using var factory = new ServerFactory();
        var browser = factory.CreateClient();
        var phone = factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        var code = LocalCode(await browser.GetStringAsync("/Ayarlar"));

        // Before pairing, the dashboard answers 401 while ping stays open without a token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await phone.GetAsync("/api/mobile/dashboard")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await phone.GetAsync("/api/mobile/ping")).StatusCode);
        // The wrong code is whichever of 000000 or 111111 differs from the real code, so it can
        // never match by chance.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PairAsync(phone, "/api/mobile", code == "000000" ? "111111" : "000000")).StatusCode);
        await UseTokenAsync(phone, await PairAsync(phone, "/api/mobile", code));

        Assert.Contains("\"companyName\"", await phone.GetStringAsync("/api/mobile/dashboard"));
        // An empty barkod makes the server generate one, and it is expected to start with 869.
        var product = await (await phone.PostAsJsonAsync("/api/mobile/products", new { name = "Kilif", barkod = "", alisFiyat = 10, satisFiyat = 25, stok = 3 })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.StartsWith("869", product.GetProperty("barkod").GetString());
        var sale = await phone.PostAsJsonAsync("/api/mobile/sales", new { odemeTipi = "Nakit", kalemler = new[] { new { productId = product.GetProperty("id").GetInt32(), quantity = 2, unitPrice = 25 } } });
        Assert.Equal("Satis kaydedildi.", await MessageAsync(sale));
        var sales = await phone.GetFromJsonAsync<JsonElement>("/api/mobile/sales");
        // Two units at 25 give a sale total of 50.
        Assert.Equal(50m, sales[0].GetProperty("toplam").GetDecimal());
        // Stock started at 3 and two units were sold, so 1 remains.
        Assert.Equal(1, factory.Query(db => db.Urunler.Single().Stok));

        Assert.Contains("Kasa Telefonu", await browser.GetStringAsync("/Ayarlar"));
        // Removing the device by fingerprint on the settings page revokes its token at once, and
        // the next API call is refused.
        await browser.PostFormAsync("/Ayarlar", "/Ayarlar/SilMobilEslestirilmisCihaz", [new("deviceFingerprint", "tel-1")]);
        Assert.Equal(HttpStatusCode.Unauthorized, (await phone.GetAsync("/api/mobile/sales")).StatusCode);
    }

    [Fact]
    public async Task BrokenRule_Answers400WithItsMessage_TheSameOnMobileAndRemote()
    {
        using var factory = new ServerFactory();
        var phone = factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        // The token comes from pairing through /api/remote, but the loop below uses it on both
        // APIs. The 400 answers rather than 401 show that one token is accepted by both.
        await UseTokenAsync(phone, await PairAsync(phone, "/api/remote", LocalCode(await factory.CreateClient().GetStringAsync("/Ayarlar"))));

        foreach (var api in new[] { "/api/mobile", "/api/remote" })
        {
            // An empty kalemler list breaks the at-least-one-item rule. Both APIs must answer 400
            // with the rule's own message in the message field.
            var response = await phone.PostAsJsonAsync($"{api}/sales", new { odemeTipi = "Nakit", kalemler = Array.Empty<object>() });
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("Satis icin sepete en az bir urun eklemelisiniz.", await MessageAsync(response));
        }
    }

    [Fact]
    public async Task LocalCode_IsReplacedAfterFiveWrongTries_AndExpiresAfterSixtySeconds()
    {
        using var factory = new ServerFactory();
        var browser = factory.CreateClient();
        var code = LocalCode(await browser.GetStringAsync("/Ayarlar"));
        var wrong = code == "000000" ? "111111" : "000000";
        // These five wrong tries use the browser client. Pairing does not need a phone-only
        // client.
        for (var i = 0; i < 5; i++)
            await PairAsync(browser, "/api/mobile", wrong);
        // Once five tries have failed, even the correct code is refused, and the settings page
        // shows a different code afterwards.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PairAsync(browser, "/api/mobile", code)).StatusCode);
        Assert.NotEqual(code, LocalCode(await browser.GetStringAsync("/Ayarlar")));

        // A second factory gets a state file before its first request. The file holds a code
        // created 61 seconds ago, one second past the sixty-second lifetime, with no failed
        // attempts recorded.
        using var stale = new ServerFactory();
        File.WriteAllText(Path.Combine(stale.Root, "mobile-access.json"),
            JsonSerializer.Serialize(new { PairingCode = "424242", PairingCodeCreatedAtUtc = DateTime.UtcNow.AddSeconds(-61), FailedAttempts = 0 }));
        Assert.Equal(HttpStatusCode.Unauthorized, (await PairAsync(stale.CreateClient(), "/api/mobile", "424242")).StatusCode);
    }

    [Fact]
    public async Task Registry_RefusesPairingForTenMinutesAfterTenWrongCodes()
    {
        using var registry = new ServerFactory();
        var phone = registry.CreateClient();
        // Each of ten unknown codes is answered 404. The eleventh request is the one that gets
        // locked out.
        for (var i = 0; i < 10; i++)
            Assert.Equal(HttpStatusCode.NotFound, (await phone.GetAsync("/api/pairing/resolve/000000")).StatusCode);

        var locked = await phone.GetAsync("/api/pairing/resolve/000000");
        Assert.Equal(HttpStatusCode.TooManyRequests, locked.StatusCode);
        // Retry-After counts down from the ten-minute lock, which is 600 seconds. The lower bound
        // of 590 allows for time passing between the tenth failure and this call.
        Assert.InRange(int.Parse(locked.Headers.GetValues("Retry-After").Single()), 590, 600);
    }

    [Fact]
    public async Task PhoneReachesTheShopThroughTheRelay_WithTheRemoteCodeFromTheSettingsPage()
    {
        using var registry = new ServerFactory();
        using var baseShop = new ServerFactory();
        // Declared before assignment so that the RelayAgentService handler lambda can refer to the
        // shop itself. The lambda only dereferences shop when a client is built, after shop is
        // set.
        WebApplicationFactory<Program>? shop = null;
        // The registry and the shop's own address are the two in-process servers; their addresses in the settings are loopback only.
        shop = baseShop.WithWebHostBuilder(builder => builder
            .UseSetting("PairingRegistry:IsEnabled", "true")
            .UseSetting("PairingRegistry:RegistryBaseUrl", "http://127.0.0.1:7109/")
            .UseSetting("PairingRegistry:CenterId", "dukkan-1")
            .UseSetting("PairingRegistry:LocalApiBaseUrl", "http://127.0.0.1:7119/")
            .ConfigureTestServices(services =>
            {
                // Both named clients are given in-memory handlers. Calls the shop makes to the
                // registry land on the registry test server, and relayed calls come back into the
                // shop's own test server.
                services.AddHttpClient("PairingRegistryClientService").ConfigurePrimaryHttpMessageHandler(() => registry.Server.CreateHandler());
                services.AddHttpClient("RelayAgentService").ConfigurePrimaryHttpMessageHandler(() => shop!.Server.CreateHandler());
            }));

        // Posting with no fields makes the shop create a remote code. The page that comes back
        // shows the code together with its validity time.
        var page = await (await shop.CreateClient().PostFormAsync("/Ayarlar", "/Ayarlar/MobilErisimPairingKoduOlustur", [])).Content.ReadAsStringAsync();
        Assert.Contains("<br />Gecerlilik: ", page);
        var remoteCode = Regex.Match(page, "Uzak Eslestirme Kodu:</strong>\\s*<span class=\"fs-5 ms-2\">(\\w+)</span>").Groups[1].Value;
        var phone = registry.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        // The registry resolves the remote code to a relay base URL that ends with this shop's
        // center id.
        var resolved = await phone.GetFromJsonAsync<JsonElement>($"/api/pairing/resolve/{remoteCode}");
        var relay = resolved.GetProperty("remoteBaseUrl").GetString()!;
        Assert.EndsWith("/api/relay/dukkan-1", relay);

        // The phone talks only to the registry server. The relay prefix forwards the pair call to
        // the shop's /api/remote.
        await UseTokenAsync(phone, await PairAsync(phone, $"{relay}/api/remote", remoteCode));
        Assert.Contains("Remote: ", await phone.GetStringAsync($"{relay}/api/remote/dashboard"));
        // Through the relay, the shop's pages get a base href carrying the relay prefix, so
        // relative links stay under /api/relay/dukkan-1/.
        Assert.Contains("<base href=\"/api/relay/dukkan-1/\">", await phone.GetStringAsync($"{relay}/"));

        // A terminal's codes, sent once through the relay, are kept for that terminal's address alone.
        using (var scope = shop.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<PerakendeSatis.Data.AppDbContext>();
            // An approved client request with code t-1 for machine PC-1 lets the relay accept that
            // terminal's codes.
            db.BekleyenClientTalepleri.Add(new PerakendeSatis.Models.BekleyenClientTalep { RequestCode = "t-1", ClientName = "Kasa", MachineName = "PC-1", Status = "Onaylandi", ApprovedRole = "Satis" });
            db.SaveChanges();
        }
        // Sends one request through the relay path with a chosen client IP, so the test can act as
        // two different terminals.
        Task<HttpContext> Through(string address, string query) => registry.Server.SendAsync(c =>
        {
            c.Request.Path = "/api/relay/dukkan-1/CihazUrun";
            c.Request.QueryString = new QueryString(query);
            c.Connection.RemoteIpAddress = IPAddress.Parse(address);
        });
        Assert.Contains("PerakendeTerminalCode=PC-1", (await Through("10.0.0.1", "?__terminalCode=PC-1&__requestCode=t-1")).Response.Headers.SetCookie.ToString());
        // The second call, from the same address, sends no codes and still gets the cookie.
        Assert.Contains("PerakendeTerminalCode=PC-1", (await Through("10.0.0.1", "")).Response.Headers.SetCookie.ToString());
        Assert.DoesNotContain("PerakendeTerminalCode", (await Through("10.0.0.2", "")).Response.Headers.SetCookie.ToString());
    }
}
