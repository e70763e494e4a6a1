using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using PerakendeSatis.Models;
using PerakendeSatis.Tests;
using PerakendeTakip.Client.MainWindow;
using PerakendeTakip.Client.Models;
using PerakendeTakip.Client.Services;
using PerakendeTakip.Client.ServisClient;

namespace PerakendeTakip.Client.Tests;

/// <summary>The client's logic against the real 002 server, started on a loopback port (a second one as registry).</summary>
public sealed class ClientTests : IDisposable
{
    /// <summary>
    /// Servers in the order they were started; Dispose walks this list backwards.
    /// </summary>
    private readonly List<IDisposable> _servers = new();
    /// <summary>
    /// Picked when the instance is built, so each test instance has its own port.
    /// </summary>
    private readonly int _port = FreePort();
    private ServerFactory? _server;

    /// <summary>
    /// A fresh temporary directory for the whole test run, set once before the class is first used.
    /// </summary>
    static ClientTests()
    {
        // ClientSessionStore writes under LocalApplicationData; keep it out of the user's folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
    }

    // The shop goes first: its relay agent's long poll would hold the registry's shutdown.
    public void Dispose() => _servers.AsEnumerable().Reverse().ToList().ForEach(server => server.Dispose());

    /// <summary>
    /// Without a configure action, Start returns the ServerFactory it created, so this cast holds.
    /// </summary>
    private ServerFactory Server => _server ??= (ServerFactory)Start(_port);

    /// <summary>The real server on this test's port, started on first use.</summary>
    private string Center
    {
        get
        {
            // Reading Server is what starts the server; the value itself is discarded.
            _ = Server;
            return $"http://127.0.0.1:{_port}";
        }
    }

    private MainWindowViewModel NewViewModel() => new(
        new CenterDiscoveryService(new[] { "127.0.0.1" }, _port),
        new ClientRequestService(),
        new ClientRequestPollingService { Interval = TimeSpan.FromMilliseconds(50) },
        new ClientSessionStore(),
        new PairingRegistryResolveService());

    [Fact]
    public void App_starts_with_the_main_window_xaml()
    {
        // Finds App.xaml, follows its StartupUri to the window file, and checks that window's
        // x:Class.
        var client = Path.Combine(FindRepoRoot(), "003_PerakendeTakip", "src", "PerakendeTakip", "Client");
        var startupUri = (string)XDocument.Load(Path.Combine(client, "App.xaml")).Root!.Attribute("StartupUri")!;
        var window = XDocument.Load(Path.Combine(client, startupUri));
        Assert.Equal("PerakendeTakip.Client.MainWindow.MainWindowView", (string?)window.Root!.Attribute(XNamespace.Get("http://schemas.microsoft.com/winfx/2006/xaml") + "Class"));
    }

    [Fact]
    public async Task Discovery_maps_the_center_on_the_given_port_and_skips_a_silent_port()
    {
        // Starts the server before discovery scans the port.
        _ = Center;
        var center = Assert.Single(await new CenterDiscoveryService(new[] { "127.0.0.1" }, _port).DiscoverAsync(CancellationToken.None));

        // The center reports the machine name, status "Hazir", the server assembly's version and
        // the application name.
        Assert.Equal((Environment.MachineName, Center, "127.0.0.1", "Hazir", typeof(Program).Assembly.GetName().Version?.ToString(), "PerakendeTakip"),
            (center.SunucuAdi, center.BaseUrl, center.IpAdres, center.Durum, center.Version, center.Application));
        // A port with nothing answering yields an empty list, not an error.
        Assert.Empty(await new CenterDiscoveryService(new[] { "127.0.0.1" }, 9).DiscoverAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Request_waits_while_Bekliyor_and_opens_the_role_the_owner_approves()
    {
        var owner = new HttpClient { BaseAddress = new Uri(Center) };
        var viewModel = NewViewModel();
        ClientRuntimeSession? approved = null;
        viewModel.RoleApproved += session => approved = session;

        await viewModel.ScanAsync();
        // Not awaited, because the connection stays pending until the owner decides.
        var connecting = viewModel.ConnectSelectedCenterAsync();
        // The approval is posted only once the view model says it is waiting, and no role has been
        // opened by then.
        await Until(() => Task.FromResult(viewModel.StatusText == "Merkez onayi bekleniyor."));
        Assert.Null(approved);

        // Approving with role Servis is what ends the pending connect.
        await DecideAsync(owner, "Approve", "Servis");
        // The 10-second limit turns a connect that never ends into a test failure.
        await connecting.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.NotNull(approved);
        Assert.Equal(("Servis", "Onaylandi", Environment.MachineName, Center), (approved.ApprovedRole, approved.Status, approved.CenterName, approved.CenterBaseUrl));
        Assert.Equal($"{Center}/Servis?__terminalCode={Uri.EscapeDataString(Environment.MachineName)}&__requestCode={approved.RequestCode}", approved.StartPageUrl);
        // The center knows the terminal by the codes in its start page: it holds it to the Servis role.
        Assert.Equal(HttpStatusCode.Forbidden, (await new HttpClient().GetAsync(approved.StartPageUrl.Replace("/Servis?", "/Ayarlar?"))).StatusCode);
    }

    [Fact]
    public async Task A_deleted_request_reads_Bulunamadi_and_ends_the_wait()
    {
        var owner = new HttpClient { BaseAddress = new Uri(Center) };
        var viewModel = NewViewModel();
        var approvals = 0;
        viewModel.RoleApproved += _ => approvals++;

        await viewModel.ScanAsync();
        var connecting = viewModel.ConnectSelectedCenterAsync();
        // Deleting the request, rather than approving it, must end the wait with no role opened.
        await DecideAsync(owner, "Delete");
        await connecting.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(0, approvals);
        Assert.Equal("Talep bulunamadi.", viewModel.StatusText);
    }

    [Fact]
    public async Task Pairing_code_resolves_to_the_relay_and_the_request_goes_through_it()
    {
        // A second server on its own port acts as the pairing registry.
        var registryPort = FreePort();
        var registry = $"http://127.0.0.1:{registryPort}/";
        var shop = $"http://127.0.0.1:{_port}/";
        Start(registryPort);
        // The shop server is pointed at the registry under center id dukkan-1, with its own
        // address as the local API.
        Start(_port, builder => builder
            .UseSetting("PairingRegistry:IsEnabled", "true")
            .UseSetting("PairingRegistry:RegistryBaseUrl", registry)
            .UseSetting("PairingRegistry:CenterId", "dukkan-1")
            .UseSetting("PairingRegistry:LocalApiBaseUrl", shop));
        var owner = new HttpClient { BaseAddress = new Uri(shop) };
        // The owner generates a pairing code from the settings page, and the code is scraped from
        // the returned HTML.
        var settings = await (await owner.PostFormAsync("/Ayarlar", "/Ayarlar/MobilErisimPairingKoduOlustur", [])).Content.ReadAsStringAsync();
        var pairingCode = Regex.Match(settings, "Uzak Eslestirme Kodu:</strong>\\s*<span class=\"fs-5 ms-2\">(\\w+)</span>").Groups[1].Value;

        var viewModel = NewViewModel();
        ClientRuntimeSession? approved = null;
        viewModel.RoleApproved += session => approved = session;
        viewModel.RegistryBaseUrl = registry;

        // An unknown code must stop at once with a not-found message.
        viewModel.PairingCode = "999999";
        await viewModel.ConnectWithPairingCodeAsync();
        Assert.Equal("Pairing kodu bulunamadi.", viewModel.StatusText);

        // The code is padded with spaces, so it has to be trimmed before lookup.
        viewModel.PairingCode = $" {pairingCode} ";
        var connecting = viewModel.ConnectWithPairingCodeAsync();
        await DecideAsync(owner, "Approve", "Satis");
        await connecting.WaitAsync(TimeSpan.FromSeconds(10));

        // The session talks to the shop through the registry's relay path for dukkan-1, not to the
        // shop directly.
        var relay = registry + "api/relay/dukkan-1";
        Assert.Equal((relay, Environment.MachineName, "Satis"), (approved!.CenterBaseUrl, approved.CenterName, approved.ApprovedRole));
        // The Satis role opens on /CihazUrun.
        Assert.StartsWith(relay + "/CihazUrun?__terminalCode=", approved.StartPageUrl);
    }

    [Fact]
    public async Task An_empty_request_code_is_refused_with_the_centers_message()
    {
        // The request has no RequestCode.
        var result = await new ClientRequestService().SendAsync(Center, new BaglantiTalepModel { ClientName = "kasa", MachineName = "PC1" }, CancellationToken.None);

        // The center did answer, so MerkezCevapVermedi is false, and its own message is passed
        // through.
        Assert.Equal((false, false, "RequestCode zorunludur."), (result.Basarili, result.MerkezCevapVermedi, result.Mesaj));
    }

    [Fact]
    public async Task A_center_that_does_not_answer_is_reported_as_such()
    {
        // Nothing answers on this port, so the result is marked as the center not answering.
        var result = await new ClientRequestService().SendAsync("http://127.0.0.1:9", new BaglantiTalepModel { RequestCode = "x" }, CancellationToken.None);

        Assert.True(result.MerkezCevapVermedi);
        Assert.False(result.Basarili);
    }

    [Fact]
    public async Task Service_client_lists_the_centers_service_records()
    {
        // Going through Server starts the server before seeding.
        Server.WithDb(db => db.Servisler.Add(new Servis { MusteriAd = "Ayse", Cihaz = "Telefon", Ariza = "Ekran", GirisTarihi = DateTime.Now }));
        // The base URL ends in a slash.
        var viewModel = new ServisClientViewModel(new ClientRuntimeSession { CenterBaseUrl = Center + "/" }, new ServiceRecordService());

        await viewModel.LoadServiceRecordsAsync();

        var record = Assert.Single(viewModel.ServiceRecords);
        // The first record is numbered SRV-00001 and starts as "Beklemede".
        Assert.Equal(("SRV-00001", "Ayse", "Telefon", "Ekran", "Beklemede"), (record.ServisNo, record.MusteriAdi, record.CihazAdi, record.Sikayet, record.Durum));
        Assert.Equal("1 servis kaydi listelendi.", viewModel.ServiceRecordsStatusText);
    }

    /// <summary>The owner opens the waiting request from /ClientRequests and posts its form.</summary>
    private static async Task DecideAsync(HttpClient owner, string action, string role = "")
    {
        var id = string.Empty;
        // Polls the request list until a Details link appears, capturing its id in the lambda.
        // Then it posts the id and role to the chosen action; the role stays empty for Delete.
        await Until(async () => (id = Regex.Match(await owner.GetStringAsync("/ClientRequests"), "/ClientRequests/Details/(\\d+)").Groups[1].Value) != string.Empty);
        (await owner.PostFormAsync($"/ClientRequests/Details/{id}", $"/ClientRequests/{action}", [new("id", id), new("approvedRole", role)])).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Starts a real server on 127.0.0.1:port. A WithWebHostBuilder factory takes the port from the
    /// factory it derives from and Kestrel from its own UseKestrel, so both are told.
    /// </summary>
    private WebApplicationFactory<Program> Start(int port, Action<IWebHostBuilder>? configure = null)
    {
        var server = new ServerFactory();
        // Recorded before starting, so Dispose covers it even if starting throws.
        _servers.Add(server);
        server.UseKestrel(port);
        // Only a configured server gets a derived factory.
        var started = configure is null ? server : server.WithWebHostBuilder(configure);
        // The derived factory needs the port too, as the summary explains.
        started.UseKestrel(port);
        started.StartServer();
        return started;
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port, and disposing the listener releases it
        // for the server.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private static async Task Until(Func<Task<bool>> condition)
    {
        // Up to 250 tries, 20 ms apart: about five seconds plus the time the checks take.
        for (var i = 0; i < 250 && !await condition(); i++)
        {
            await Task.Delay(20);
        }

        // One last check is asserted, so a condition that never turns true fails the test.
        Assert.True(await condition());
    }

    private static string FindRepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Climbs parent folders from the test binaries until one contains 003_PerakendeTakip. If
        // none does, directory ends up null and the loop throws.
        while (!Directory.Exists(Path.Combine(directory!.FullName, "003_PerakendeTakip")))
        {
            directory = directory.Parent;
        }

        return directory.FullName;
    }
}
