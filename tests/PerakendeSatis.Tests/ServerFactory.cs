using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using PerakendeSatis.Data;
using PerakendeSatis.Services;

namespace PerakendeSatis.Tests;

/// <summary>Starts the real Program on a fresh temporary content root, so each factory has its own perakende.db.</summary>
public sealed class ServerFactory : WebApplicationFactory<Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("perakende-test-").FullName;

    /// <summary>The market feed the server connects to; by default a closed loopback port, so no test reaches the outside feed (nor the licence panel).</summary>
    public string FeedUrl { get; init; } = "ws://127.0.0.1:9/socket.io/?EIO=4&transport=websocket";

    /// <summary>Unless told otherwise, the fresh database's restore choice is already made (skipped), so pages open.</summary>
    public ServerFactory(bool restoreChoiceMade = true)
    {
        if (restoreChoiceMade) new CloudRestoreLocalState(Root, freshDatabase: true).Change(s => s with { ChoiceHandled = true });
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseContentRoot(Root).UseSetting("HaremMarket:FeedUrl", FeedUrl).UseSetting("CloudBackup:PanelBaseUrl", "http://127.0.0.1:9");

    /// <summary>Serves the calling test's requests in Turkish regional format, as on a shop PC: the culture flows from the test to the server (call it before CreateClient).</summary>
    public void InTurkish()
    {
        Server.PreserveExecutionContext = true;
        CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
    }

    public void WithDb(Action<AppDbContext> action)
    {
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        action(db);
        db.SaveChanges();
    }

    public T Query<T>(Func<AppDbContext, T> query)
    {
        using var scope = Services.CreateScope();
        return query(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }
}

public static class FormPosting
{
    /// <summary>Opens <paramref name="pageUrl"/> as a browser would, takes its antiforgery token and posts the form fields.</summary>
    public static async Task<HttpResponseMessage> PostFormAsync(this HttpClient client, string pageUrl, string postUrl, IEnumerable<KeyValuePair<string, string>> fields)
    {
        var page = await client.GetStringAsync(pageUrl);
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var content = new FormUrlEncodedContent(fields.Append(new("__RequestVerificationToken", token)));
        return await client.PostAsync(postUrl, content);
    }
}
