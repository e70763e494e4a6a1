/*
 * Tests the startup cloud-restore gate and the checks around it. An HttpListener on loopback plays
 * the backup panel: it records every path asked and answers each call with a 403 rejection. Client
 * points the app at that panel and sets the remote address the app sees. The tests cover the
 * first-start page and its skip, refusal of a restore without approval, refusal of LAN and
 * terminal callers, the 503 window while CloudRestoreRuntime is restoring, validation of a backup
 * archive, and loading a stored server session. CloudRestoreRuntime is shared by the whole
 * process, so this collection runs without parallel tests.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using PerakendeSatis.Security;
using PerakendeSatis.Services;

namespace PerakendeSatis.Tests;

// CloudRestoreRuntime is process-wide: a test that holds it restoring must not overlap the others.
[CollectionDefinition(nameof(CloudRestoreTests), DisableParallelization = true)]
public class CloudRestoreCollection;

[Collection(nameof(CloudRestoreTests))]
public class CloudRestoreTests
{
    /// <summary>A loopback panel that refuses every call as the licence-panel stand-in does; records the paths asked.</summary>
    private static (HttpListener Listener, List<string> Paths) RefusingPanel()
    {
        // Binding to port 0 makes the OS pick a free port. The probe is stopped at once so the
        // HttpListener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var panel = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        panel.Start();
        var paths = new List<string>();
        // Serves requests in the background. When the listener is stopped, GetContextAsync throws,
        // and the catch ends the loop.
        _ = Task.Run(async () =>
        {
            while (panel.IsListening)
            {
                HttpListenerContext context;
                try { context = await panel.GetContextAsync(); } catch { return; }
                // The list is locked because this loop runs on another thread while the tests read
                // it under the same lock.
                lock (paths) paths.Add(context.Request.Url!.AbsolutePath);
                context.Response.StatusCode = 403;
                // Every reply is the same rejection body, whatever path was asked.
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("{\"success\":false,\"status\":\"Rejected\",\"enabled\":false,\"userName\":\"\"}"));
                context.Response.Close();
            }
        });
        return (panel, paths);
    }

    /// <summary>The test server gives no client address; this sets the one a real connection would have.</summary>
    private sealed class RemoteAddress(IPAddress address) : IStartupFilter
    {
        /// <summary>
        /// Adds middleware ahead of the app's own pipeline. It sets the connection's remote address
        /// before any later middleware reads it.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, following) => { context.Connection.RemoteIpAddress = address; return following(context); });
            next(app);
        };
    }

    private static HttpClient Client(ServerFactory factory, HttpListener panel, IPAddress? remote = null) =>
        factory.WithWebHostBuilder(b =>
        {
            // The panel base URL is the listener's prefix, so every panel call the app makes lands
            // on the listener.
            b.UseSetting("CloudBackup:PanelBaseUrl", panel.Prefixes.First());
            b.ConfigureServices(s => s.AddSingleton<IStartupFilter>(new RemoteAddress(remote ?? IPAddress.Loopback)));
        }).CreateClient();

    [Fact]
    public async Task FirstStart_ShowsStartupWithThePanelRefusal_AndSkipEndsTheGateForGood()
    {
        var (panel, paths) = RefusingPanel();
        // With restoreChoiceMade set to false, the first page request is expected to end on the
        // startup page.
        using var factory = new ServerFactory(restoreChoiceMade: false);
        var client = Client(factory, panel);

        var first = await client.GetAsync("/");
        // RequestMessage gives the address reached after redirects, which shows where the gate
        // sent the client.
        Assert.Equal("/CloudRestore/Startup", first.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("Bu kurulum yeni bir veritabanıyla açıldı.", await first.Content.ReadAsStringAsync());
        var status = await client.GetFromJsonAsync<JsonElement>("/CloudRestore/Status");
        Assert.False(status.GetProperty("hasBackup").GetBoolean());
        // The panel's 403 surfaces in the status as "no backup" plus an error, and the recorded
        // paths show the status endpoint was asked.
        Assert.StartsWith("Bulut baglantisi kurulamadi.", status.GetProperty("error").GetString());
        lock (paths) Assert.Contains("/api/cloud-backup/status", paths);

        var skipped = await client.PostFormAsync("/CloudRestore/Startup", "/CloudRestore/Skip", []);
        Assert.Equal(HttpStatusCode.OK, skipped.StatusCode);
        Assert.Equal("/", (await client.GetAsync("/")).RequestMessage!.RequestUri!.AbsolutePath);
        // A new CloudRestoreLocalState, read from the factory root, no longer gates startup even
        // for a fresh database, so the skip was stored on disk.
        Assert.False(new CloudRestoreLocalState(factory.Root, freshDatabase: true).GateStartup);
        panel.Stop();
    }

    [Fact]
    public async Task RestoreRequestAndApply_AreRefusedWithoutPanelApproval()
    {
        var (panel, _) = RefusingPanel();
        using var factory = new ServerFactory(restoreChoiceMade: false);
        var client = Client(factory, panel);

        // The panel refuses, so both the restore request and the apply end with a 400.
        var request = await client.PostFormAsync("/CloudRestore/Startup", "/CloudRestore/RequestRestore", [new("startup", "true")]);
        Assert.Equal(HttpStatusCode.BadRequest, request.StatusCode);
        Assert.Contains("Talep gonderilemedi.", await request.Content.ReadAsStringAsync());
        var apply = await client.PostFormAsync("/CloudRestore/Startup", "/CloudRestore/Apply", []);
        Assert.Equal(HttpStatusCode.BadRequest, apply.StatusCode);

        // After the refusals, no request id is stored, the gate stays on, and no restore is
        // running.
        var state = factory.Services.GetRequiredService<CloudRestoreLocalState>();
        Assert.Null(state.Value.RequestId);
        Assert.True(state.GateStartup);
        Assert.False(CloudRestoreRuntime.Restoring);
        panel.Stop();
    }

    [Fact]
    public async Task LanTerminalAndNonLoopbackCallers_AreRefused()
    {
        var (panel, paths) = RefusingPanel();
        using var factory = new ServerFactory(restoreChoiceMade: false);

        // A caller from a LAN address is refused with 403, and so is a loopback caller sending a
        // terminal code. Neither reaches the panel, so no path is recorded.
        var lan = await Client(factory, panel, IPAddress.Parse("192.168.1.20")).GetAsync("/CloudRestore/Status");
        var terminal = Client(factory, panel);
        terminal.DefaultRequestHeaders.Add("X-Terminal-Code", "PC-1");
        Assert.Equal(HttpStatusCode.Forbidden, lan.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await terminal.GetAsync("/CloudRestore/Status")).StatusCode);
        lock (paths) Assert.Empty(paths);
        panel.Stop();
    }

    [Fact]
    public async Task WhileRestoring_OtherRequestsGet503_AndTheDesktopShutdownWaits()
    {
        var (panel, _) = RefusingPanel();
        using var factory = new ServerFactory();
        var client = Client(factory, panel);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/")).StatusCode);

        // Puts the process into the restoring state. From here every request, the status endpoint
        // included, gets a 503.
        await CloudRestoreRuntime.BeginAsync(CancellationToken.None);
        try
        {
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await client.GetAsync("/")).StatusCode);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await client.GetAsync("/CloudRestore/Status")).StatusCode);
            // The environment variable and a standard input holding a shutdown line feed the
            // desktop control worker.
            Environment.SetEnvironmentVariable("PERAKENDE_DESKTOP_CONTROL", "1");
            Console.SetIn(new StringReader("shutdown\n"));
            var lifetime = new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance);
            await new DesktopControlWorker(lifetime).StartAsync(CancellationToken.None);
            await Task.Delay(600);
            // After 600 ms the shutdown has not stopped the app, because a restore is running.
            Assert.False(lifetime.ApplicationStopping.IsCancellationRequested);
            // Clearing the flag lets the waiting shutdown go through.
            CloudRestoreRuntime.Restoring = false;
            await Task.Delay(600);
            // The worker listens only when standard input is redirected, as the desktop shell does (a run from a terminal has not).
            Assert.Equal(Console.IsInputRedirected, lifetime.ApplicationStopping.IsCancellationRequested);
        }
        finally
        {
            // These are reset in finally, so a failed assertion leaves neither the 503 state nor
            // the environment variable behind for other tests in the process.
            CloudRestoreRuntime.Restoring = false;
            Environment.SetEnvironmentVariable("PERAKENDE_DESKTOP_CONTROL", null);
        }
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/")).StatusCode);
        panel.Stop();
    }

    [Fact]
    public async Task BackupCandidate_NeedsItsHashOneIntactDbTheRequiredTablesAndKnownMigrations()
    {
        var folder = Directory.CreateTempSubdirectory("perakende-candidate-").FullName;
        var n = 0;
        // Writes a SQLite file with the given SQL and zips it under the entry name. It hashes the
        // zip with SHA-256 unless a hash is passed, then runs ValidateAndExtractAsync. It returns
        // null on success or the InvalidOperationException message.
        async Task<string?> Check(string sql, string entry = "perakende.db", bool corruptIndex = false, string? hash = null)
        {
            var db = Path.Combine(folder, $"source{++n}.db");
            // With pooling off, disposing the connection closes the file before it is zipped.
            using (var connection = new SqliteConnection($"Data Source={db};Pooling=False"))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                command.ExecuteNonQuery();
                if (corruptIndex)
                {
                    // The stored index definition is rewritten to name column b while its entries
                    // still follow column a, so the file fails an integrity check.
                    command.CommandText = "CREATE TABLE t(a, b); CREATE INDEX ix ON t(a); INSERT INTO t VALUES (1, 2), (3, 4);" +
                        "PRAGMA writable_schema = ON; UPDATE sqlite_master SET sql = 'CREATE INDEX ix ON t(b)' WHERE name = 'ix';";
                    command.ExecuteNonQuery();
                }
            }
            var zip = Path.Combine(folder, $"backup{n}.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) archive.CreateEntryFromFile(db, entry);
            hash ??= Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip)));
            try { await CloudRestoreService.ValidateAndExtractAsync(zip, Path.Combine(folder, $"staged{n}.db"), hash, CancellationToken.None); return null; }
            catch (InvalidOperationException ex) { return ex.Message; }
        }
        // Tables the valid candidate carries. Leaving out Ayarlar below is enough to make a backup
        // incompatible.
        const string tables = "CREATE TABLE Urunler(Id); CREATE TABLE Satislar(Id); CREATE TABLE Servisler(Id); CREATE TABLE Ayarlar(Id);";
        const string history = "CREATE TABLE __EFMigrationsHistory(MigrationId TEXT, ProductVersion TEXT); INSERT INTO __EFMigrationsHistory VALUES ";

        // All the tables plus a known migration pass, and the database is extracted to the staged
        // path.
        Assert.Null(await Check(tables + history + "('20261010202500_ServisTeslimOdemeTipi', '10.0.0');"));
        Assert.True(File.Exists(Path.Combine(folder, "staged1.db")));
        // A hash that doesn't match the zip is refused.
        Assert.Equal("Yedek butunlugu dogrulanamadi.", await Check(tables, hash: "00"));
        // A zip whose only entry has another name holds no usable database.
        Assert.Equal("Gecerli DB yedegi bulunamadi.", await Check(tables, entry: "baska.db"));
        Assert.Equal("Yedek DB butunluk kontrolunden gecmedi.", await Check(tables, corruptIndex: true));
        Assert.Equal("Yedek bu uygulamayla uyumlu degil.", await Check("CREATE TABLE Urunler(Id); CREATE TABLE Satislar(Id); CREATE TABLE Servisler(Id);"));
        // A migration id the app doesn't know marks the backup as belonging to a newer version.
        Assert.StartsWith("Yedek daha yeni bir uygulama surumune ait.", await Check(tables + history + "('20991231000000_Gelecek', '10.0.0');"));
    }

    [Fact]
    public void ServerSession_WithoutAHardwareId_IsCheckedAgainstTheEmptyIdsHash()
    {
        var folder = Directory.CreateTempSubdirectory("perakende-session-").FullName;
        // A random 32-byte key is written where the session loader reads it, and it signs the
        // stamp below.
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(Path.Combine(folder, "server-session.key"), key);
        // Builds a session file whose stamp is an HMAC-SHA256, under the key, of the pipe-joined
        // fields including the hardware id and its hash. It then loads the file from the folder.
        ServerSessionPayload Write(string hardwareId)
        {
            var hash = ServerSessionProtector.ComputeHardwareIdHash(hardwareId);
            var stamp = Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes($"7|8|9|PerakendeTakip||{hardwareId}|{hash}||1||0")));
            File.WriteAllText(Path.Combine(folder, "server-session.json"),
                $"{{\"CustomerId\":7,\"UserId\":8,\"LicenseId\":9,\"ProgramName\":\"PerakendeTakip\",\"HardwareId\":\"{hardwareId}\",\"HardwareIdHash\":\"{hash}\",\"IsUnlimited\":true,\"Stamp\":\"{stamp}\"}}");
            return ServerSessionProtector.Load(folder, null);
        }

        // With the hardware id "cpu-1" the load gives no customer, while with an empty id it
        // returns customer 7.
        Assert.Null(Write("cpu-1").CustomerId);
        Assert.Equal(7, Write("").CustomerId);
    }
}
