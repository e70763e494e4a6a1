using System.Xml.Linq;
using PerakendeTakip.Client.MainWindow;
using PerakendeTakip.Client.Models;
using PerakendeTakip.Client.Services;
using PerakendeTakip.Client.ServisClient;

namespace PerakendeTakip.Client.Tests;

public sealed class ClientTests : IDisposable
{
    private readonly FakeCenter _center = new();

    static ClientTests()
    {
        // ClientSessionStore writes under LocalApplicationData; keep it out of the user's folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
    }

    public void Dispose() => _center.Dispose();

    private MainWindowViewModel NewViewModel() => new(
        new CenterDiscoveryService(new[] { "127.0.0.1" }, _center.Port),
        new ClientRequestService(),
        new ClientRequestPollingService { Interval = TimeSpan.FromMilliseconds(50) },
        new ClientSessionStore(),
        new PairingRegistryResolveService());

    [Fact]
    public void App_starts_with_the_main_window_xaml()
    {
        var client = Path.Combine(FindRepoRoot(), "003_PerakendeTakip", "src", "PerakendeTakip", "Client");
        var startupUri = (string)XDocument.Load(Path.Combine(client, "App.xaml")).Root!.Attribute("StartupUri")!;
        var window = XDocument.Load(Path.Combine(client, startupUri));
        Assert.Equal("PerakendeTakip.Client.MainWindow.MainWindowView", (string?)window.Root!.Attribute(XNamespace.Get("http://schemas.microsoft.com/winfx/2006/xaml") + "Class"));
    }

    [Fact]
    public async Task Discovery_maps_a_center_on_the_given_port_and_skips_a_silent_host()
    {
        var centers = await new CenterDiscoveryService(new[] { "127.0.0.1", "127.0.0.2" }, _center.Port).DiscoverAsync(CancellationToken.None);

        var center = Assert.Single(centers);
        Assert.Equal(("MERKEZ-PC", _center.BaseUrl, "127.0.0.1", "Hazir", "1.0.0.0", "PerakendeTakip"),
            (center.SunucuAdi, center.BaseUrl, center.IpAdres, center.Durum, center.Version, center.Application));
    }

    [Fact]
    public async Task Request_waits_while_Bekliyor_and_opens_the_approved_role()
    {
        var viewModel = NewViewModel();
        ClientRuntimeSession? approved = null;
        viewModel.RoleApproved += session => approved = session;

        await viewModel.ScanAsync();
        var connecting = viewModel.ConnectSelectedCenterAsync();
        var requestCode = await _center.WaitForRequestAsync();
        await Wait.Until(() => viewModel.StatusText == "Merkez onayi bekleniyor.");
        Assert.Null(approved);

        _center.Approve(requestCode, "Servis");
        await connecting.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.NotNull(approved);
        Assert.Equal(("Servis", "Onaylandi", requestCode, "MERKEZ-PC", _center.BaseUrl), (approved.ApprovedRole, approved.Status, approved.RequestCode, approved.CenterName, approved.CenterBaseUrl));
        Assert.Equal($"{_center.BaseUrl}/Servis?__terminalCode={Uri.EscapeDataString(Environment.MachineName)}&__requestCode={requestCode}", approved.StartPageUrl);
    }

    [Fact]
    public async Task A_deleted_request_reads_Bulunamadi_and_ends_the_wait()
    {
        var viewModel = NewViewModel();
        var approvals = 0;
        viewModel.RoleApproved += _ => approvals++;

        await viewModel.ScanAsync();
        var connecting = viewModel.ConnectSelectedCenterAsync();
        _center.Delete(await _center.WaitForRequestAsync());
        await connecting.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(0, approvals);
        Assert.Equal("Talep bulunamadi.", viewModel.StatusText);
    }

    [Fact]
    public async Task Pairing_code_resolves_to_the_relay_and_the_request_goes_through_it()
    {
        var viewModel = NewViewModel();
        ClientRuntimeSession? approved = null;
        viewModel.RoleApproved += session => approved = session;
        viewModel.RegistryBaseUrl = _center.BaseUrl + "/";

        viewModel.PairingCode = "999999";
        await viewModel.ConnectWithPairingCodeAsync();
        Assert.Equal("Pairing kodu bulunamadi.", viewModel.StatusText);

        viewModel.PairingCode = " 123456 ";
        var connecting = viewModel.ConnectWithPairingCodeAsync();
        var requestCode = await _center.WaitForRequestAsync();
        _center.Approve(requestCode, "Satis");
        await connecting.WaitAsync(TimeSpan.FromSeconds(10));

        var relay = _center.BaseUrl + "/api/relay/center-1";
        Assert.Equal((relay, "MERKEZ-PC", "Satis"), (approved!.CenterBaseUrl, approved.CenterName, approved.ApprovedRole));
        Assert.StartsWith(relay + "/CihazUrun?__terminalCode=", approved.StartPageUrl);
    }

    [Fact]
    public async Task An_empty_request_code_is_refused_with_the_centers_message()
    {
        var result = await new ClientRequestService().SendAsync(_center.BaseUrl, new BaglantiTalepModel { ClientName = "kasa", MachineName = "PC1" }, CancellationToken.None);

        Assert.Equal((false, false, "RequestCode zorunludur."), (result.Basarili, result.MerkezCevapVermedi, result.Mesaj));
    }

    [Fact]
    public async Task A_center_that_does_not_answer_is_reported_as_such()
    {
        var result = await new ClientRequestService().SendAsync($"http://127.0.0.2:{_center.Port}", new BaglantiTalepModel { RequestCode = "x" }, CancellationToken.None);

        Assert.True(result.MerkezCevapVermedi);
        Assert.False(result.Basarili);
    }

    [Fact]
    public async Task Service_client_lists_the_centers_service_records()
    {
        var session = new ClientRuntimeSession { CenterBaseUrl = _center.BaseUrl + "/" };
        var viewModel = new ServisClientViewModel(session, new ServiceRecordService());

        await viewModel.LoadServiceRecordsAsync();

        Assert.Equal("SRV-00007", Assert.Single(viewModel.ServiceRecords).ServisNo);
        Assert.Equal("1 servis kaydi listelendi.", viewModel.ServiceRecordsStatusText);
    }

    private static string FindRepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory!.FullName, "003_PerakendeTakip")))
        {
            directory = directory.Parent;
        }

        return directory.FullName;
    }
}
