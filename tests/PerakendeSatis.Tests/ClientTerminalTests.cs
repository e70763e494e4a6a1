/*
 * Tests how another machine asks to become a terminal and what an approved terminal may reach. A
 * request is posted through the JSON client API and its status is polled. An operator then
 * approves it, changes its role or deletes it through form posts on the ClientRequests pages.
 * Terminal seeds an approved request row directly and returns a client that doesn't follow
 * redirects, so the tests can read where the start page sends each role. The codes reach the
 * server either in the query, then as cookies, or as the X-Terminal-Code and X-Request-Code
 * headers.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using PerakendeSatis.Models;

namespace PerakendeSatis.Tests;

public class ClientTerminalTests
{
    private static async Task<JsonElement> StatusAsync(HttpClient client, string code) =>
        await client.GetFromJsonAsync<JsonElement>($"/api/client/request/status/{code}");

    /// <summary>
    /// Posts a request under the given code. The IP address and status fields are sent empty.
    /// </summary>
    private static Task<HttpResponseMessage> RequestAsync(HttpClient client, string code) =>
        client.PostAsJsonAsync("/api/client/request", new { requestCode = code, clientName = "Kasa 2", machineName = "KASA2", ipAddress = "", status = "" });

    [Fact]
    public async Task Request_IsPolled_ApprovedOnThePage_RoleChanged_AndDeleted()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();

        Assert.Equal(HttpStatusCode.OK, (await RequestAsync(client, "kod-1")).StatusCode);
        // Right after the post, the request waits for approval.
        Assert.Equal("Bekliyor", (await StatusAsync(client, "kod-1")).GetProperty("status").GetString());
        Assert.Contains("KASA2", await client.GetStringAsync("/ClientRequests"));
        var id = factory.Query(db => db.BekleyenClientTalepleri.Single().Id);
        var details = $"/ClientRequests/Details/{id}";

        // Approval carries a role, and the polled status then returns both the approved state and
        // that role.
        await client.PostFormAsync(details, "/ClientRequests/Approve", [new("id", $"{id}"), new("approvedRole", "Servis")]);
        var approved = await StatusAsync(client, "kod-1");
        Assert.Equal("Onaylandi", approved.GetProperty("status").GetString());
        Assert.Equal("Servis", approved.GetProperty("approvedRole").GetString());

        // Changing the role of an approved request is seen at once by the next poll.
        await client.PostFormAsync(details, "/ClientRequests/UpdateRole", [new("id", $"{id}"), new("approvedRole", "Satis")]);
        Assert.Equal("Satis", (await StatusAsync(client, "kod-1")).GetProperty("approvedRole").GetString());

        await client.PostFormAsync(details, "/ClientRequests/Delete", [new("id", $"{id}")]);
        // After the delete, a status lookup no longer finds the code.
        Assert.Equal("Bulunamadi", (await StatusAsync(client, "kod-1")).GetProperty("status").GetString());
    }

    [Fact]
    public async Task RequestCode_EmptyIsRefused_PaddedFindsTheSameRequest()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();

        // A code made only of spaces is refused with a 400 and a JSON error property.
        var empty = await RequestAsync(client, "  ");
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Equal("RequestCode zorunludur.", (await empty.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        Assert.Equal(HttpStatusCode.OK, (await RequestAsync(client, "kod-2")).StatusCode);
        // The same code with spaces around it is answered OK and finds the same request, so only
        // one row exists.
        Assert.Equal(HttpStatusCode.OK, (await RequestAsync(client, " kod-2 ")).StatusCode);
        Assert.Equal(1, factory.Query(db => db.BekleyenClientTalepleri.Count()));
    }

    [Fact]
    public async Task Approve_RefusesAnUnknownRole()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();
        await RequestAsync(client, "kod-3");
        var id = factory.Query(db => db.BekleyenClientTalepleri.Single().Id);

        // A role outside the accepted set is refused with a message on the page, and the request
        // stays waiting.
        var page = await client.PostFormAsync($"/ClientRequests/Details/{id}", "/ClientRequests/Approve", [new("id", $"{id}"), new("approvedRole", "Admin")]);
        Assert.Contains("Gecerli bir rol secilmelidir.", await page.Content.ReadAsStringAsync());
        Assert.Equal("Bekliyor", (await StatusAsync(client, "kod-3")).GetProperty("status").GetString());
    }

    private static HttpClient Terminal(ServerFactory factory, string role, string status = "Onaylandi")
    {
        // Seeds a request whose MachineName is "PC-" plus the role and whose RequestCode is "t-"
        // plus the role. The tests send these as the terminal and request codes.
        factory.WithDb(db => db.BekleyenClientTalepleri.Add(new BekleyenClientTalep
        {
            RequestCode = "t-" + role, ClientName = role, MachineName = "PC-" + role, IpAddress = "10.0.0.5",
            RequestedAt = DateTime.UtcNow, Status = status, ApprovedRole = role
        }));
        // Redirects are not followed, so the Location header the start page sends can be read.
        return factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    [Fact]
    public async Task ServisTerminal_LandsOnServis_ReachesItsPages_IsRefusedOthers_AndListsServiceRecords()
    {
        using var factory = new ServerFactory();
        var client = Terminal(factory, "Servis");
        factory.WithDb(db => db.Servisler.Add(new Servis { MusteriAd = "Ali Veli", Cihaz = "iPhone 13", Ariza = "Ekran", GirisTarihi = DateTime.Now }));

        // The start address carries the codes in the query; the cookies it sets keep them on later navigations.
        var landing = await client.GetAsync("/?__terminalCode=PC-Servis&__requestCode=t-Servis");
        Assert.Equal("/Servis", landing.Headers.Location?.OriginalString);
        // Each Set-Cookie value is cut to its name=value part and sent back as a Cookie header on
        // every later request.
        client.DefaultRequestHeaders.Add("Cookie", landing.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0]));

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Servis")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Servis/Create")).StatusCode);
        // A Servis terminal gets 403 on the settings and request-admin pages. This includes an
        // Ayarlar path that ends like an image file.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/Ayarlar")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/ClientRequests")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/Ayarlar/Index/1.png")).StatusCode);
        var records = await client.GetStringAsync("/api/client/service-records");
        // The first service record is listed under the number SRV-00001.
        Assert.Contains("\"servisNo\":\"SRV-00001\"", records);
        Assert.Contains("Ali Veli", records);
    }

    [Fact]
    public async Task SatisTerminal_LandsOnCihazUrun_ReachesSales_ByHeaders()
    {
        using var factory = new ServerFactory();
        var client = Terminal(factory, "Satis");
        // Here the codes are sent as headers on every request, with no cookie step.
        client.DefaultRequestHeaders.Add("X-Terminal-Code", "PC-Satis");
        client.DefaultRequestHeaders.Add("X-Request-Code", "t-Satis");

        Assert.Equal("/CihazUrun", (await client.GetAsync("/")).Headers.Location?.OriginalString);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/CihazUrun")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Satis")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/ClientRequests")).StatusCode);
    }

    [Fact]
    public async Task CodesOfAWaitingRequestOrAnotherMachine_GiveNoTerminalRole()
    {
        using var factory = new ServerFactory();
        var waiting = Terminal(factory, "Servis", "Bekliyor");
        waiting.DefaultRequestHeaders.Add("X-Terminal-Code", "PC-Servis");
        waiting.DefaultRequestHeaders.Add("X-Request-Code", "t-Servis");
        // A request that is still waiting gives no terminal role, so the admin page answers 200.
        Assert.Equal(HttpStatusCode.OK, (await waiting.GetAsync("/ClientRequests")).StatusCode);

        var other = Terminal(factory, "Satis");
        // A terminal code that doesn't match the request's machine gives no role, so the start
        // page answers 200 instead of redirecting.
        other.DefaultRequestHeaders.Add("X-Terminal-Code", "BASKA-PC");
        other.DefaultRequestHeaders.Add("X-Request-Code", "t-Satis");
        Assert.Equal(HttpStatusCode.OK, (await other.GetAsync("/")).StatusCode);
    }
}
