using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PerakendeTakip.Client.Helpers;
using PerakendeTakip.Client.Models;
using PerakendeTakip.Client.Services;

namespace PerakendeTakip.Client.MainWindow;

/// <summary>
/// Backs the start window: finds centers, files the access request and waits for the operator's
/// decision. RoleApproved is raised by the awaiting method itself, so it runs on the thread that
/// made the call, the UI thread for the window's handlers.
/// </summary>
public sealed class MainWindowViewModel : ObservableObject
{
    private readonly CenterDiscoveryService _centerDiscoveryService;
    private readonly ClientRequestService _clientRequestService;
    private readonly ClientRequestPollingService _clientRequestPollingService;
    private readonly ClientSessionStore _clientSessionStore;
    private readonly PairingRegistryResolveService _pairingRegistryResolveService;
    private readonly CancellationTokenSource _backgroundWork = new();
    private CancellationTokenSource? _polling;
    private MerkezModel? _selectedCenter;
    private string _pairingCode = string.Empty;
    private string _registryBaseUrl = PairingRegistryResolveService.DefaultRegistryBaseUrl;
    private string _statusText = "Merkez aranmadi.";
    private bool _isBusy;

    public MainWindowViewModel(
        CenterDiscoveryService centerDiscoveryService,
        ClientRequestService clientRequestService,
        ClientRequestPollingService clientRequestPollingService,
        ClientSessionStore clientSessionStore,
        PairingRegistryResolveService pairingRegistryResolveService)
    {
        _centerDiscoveryService = centerDiscoveryService;
        _clientRequestService = clientRequestService;
        _clientRequestPollingService = clientRequestPollingService;
        _clientSessionStore = clientSessionStore;
        _pairingRegistryResolveService = pairingRegistryResolveService;
    }

    public event Action<ClientRuntimeSession>? RoleApproved;

    public ObservableCollection<MerkezModel> Centers { get; } = new();

    public MerkezModel? SelectedCenter
    {
        get => _selectedCenter;
        set => SetProperty(ref _selectedCenter, value);
    }

    public string PairingCode
    {
        get => _pairingCode;
        set => SetProperty(ref _pairingCode, value);
    }

    public string RegistryBaseUrl
    {
        get => _registryBaseUrl;
        set => SetProperty(ref _registryBaseUrl, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    /// <summary>
    /// A saved request of this PC is asked for its status, not sent again: sending it again would
    /// put an approved request back to Bekliyor. With no saved request, or one the center no
    /// longer approves, the LAN is scanned.
    /// </summary>
    public async Task RestoreOrAutoDiscoverAsync()
    {
        PersistedClientSession? saved;
        try
        {
            saved = await _clientSessionStore.LoadAsync(_backgroundWork.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (saved is not null &&
            saved.MachineName == Environment.MachineName &&
            !string.IsNullOrWhiteSpace(saved.CenterBaseUrl) &&
            !string.IsNullOrWhiteSpace(saved.RequestCode))
        {
            StatusText = $"{saved.CenterName} merkezindeki talep kontrol ediliyor...";
            // A stopped wait (null) ends here too: the window closed or another request began.
            var decision = await WaitForApprovalAsync(saved.CenterBaseUrl, saved.CenterName, saved.RequestCode);
            if (decision is null || decision.Status == "Onaylandi")
            {
                return;
            }
        }

        await ScanAsync();
    }

    public async Task ScanAsync()
    {
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            StatusText = "Merkezler araniyor...";

            var centers = await _centerDiscoveryService.DiscoverAsync(_backgroundWork.Token);

            Centers.Clear();
            foreach (var center in centers)
            {
                Centers.Add(center);
            }

            SelectedCenter = Centers.FirstOrDefault();
            StatusText = Centers.Count == 0
                ? "Merkez bulunamadi."
                : $"{Centers.Count} merkez bulundu.";
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task ConnectSelectedCenterAsync()
    {
        var center = SelectedCenter;
        if (center is null)
        {
            StatusText = "Once bir merkez secin.";
            return;
        }

        await ConnectAsync(center.BaseUrl, center.SunucuAdi);
    }

    /// <summary>
    /// The code gives the center's relay address, and the request then goes through the relay.
    /// </summary>
    public async Task ConnectWithPairingCodeAsync()
    {
        if (IsBusy)
        {
            return;
        }

        PairingResolveResult result;
        try
        {
            IsBusy = true;
            StatusText = "Pairing kodu cozuluyor...";
            result = await _pairingRegistryResolveService.ResolveAsync(RegistryBaseUrl, PairingCode, _backgroundWork.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            IsBusy = false;
        }

        if (!result.Success)
        {
            StatusText = result.Message;
            return;
        }

        await ConnectAsync(result.RemoteBaseUrl!, result.CenterName ?? string.Empty);
    }

    public void StopAllBackgroundWork()
    {
        _backgroundWork.Cancel();
    }

    /// <summary>
    /// Each request gets a new code; the center keeps one request per code.
    /// </summary>
    private async Task ConnectAsync(string centerBaseUrl, string centerName)
    {
        if (IsBusy)
        {
            return;
        }

        // A new request replaces the one being waited for.
        _polling?.Cancel();
        var requestCode = Guid.NewGuid().ToString("N");

        BaglantiTalepSonucModel result;
        try
        {
            IsBusy = true;
            StatusText = $"{centerName} merkezine baglanti talebi gonderiliyor...";
            result = await _clientRequestService.SendAsync(centerBaseUrl, new BaglantiTalepModel
            {
                ClientName = Environment.UserName,
                MachineName = Environment.MachineName,
                IpAddress = CenterDiscoveryService.GetLocalIpAddress(),
                RequestedAt = DateTime.UtcNow,
                Status = "Bekliyor",
                RequestCode = requestCode,
                AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString()
            }, _backgroundWork.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            IsBusy = false;
        }

        StatusText = result.Mesaj;
        if (!result.Basarili)
        {
            return;
        }

        await SaveSessionAsync(centerBaseUrl, centerName, requestCode, string.Empty, "Bekliyor");
        await WaitForApprovalAsync(centerBaseUrl, centerName, requestCode);
    }

    private async Task<TalepDurumModel?> WaitForApprovalAsync(string centerBaseUrl, string centerName, string requestCode)
    {
        _polling?.Cancel();
        var polling = CancellationTokenSource.CreateLinkedTokenSource(_backgroundWork.Token);
        _polling = polling;

        TalepDurumModel decision;
        try
        {
            decision = await _clientRequestPollingService.WaitForDecisionAsync(
                centerBaseUrl,
                requestCode,
                status => StatusText = status.Message,
                polling.Token);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        finally
        {
            if (_polling == polling)
            {
                _polling = null;
            }

            polling.Dispose();
        }

        StatusText = decision.Message;
        if (decision.Status != "Onaylandi")
        {
            await _clientSessionStore.ClearAsync();
            return decision;
        }

        var session = new ClientRuntimeSession
        {
            ApprovedRole = decision.ApprovedRole ?? string.Empty,
            RequestCode = requestCode,
            CenterName = centerName,
            CenterBaseUrl = centerBaseUrl,
            Status = decision.Status,
            TerminalCode = Environment.MachineName
        };
        session.StartPageUrl = BuildStartPageUrl(session);

        await SaveSessionAsync(centerBaseUrl, centerName, requestCode, session.ApprovedRole, session.Status);
        RoleApproved?.Invoke(session);
        return decision;
    }

    /// <summary>
    /// The landing path is the center's (ClientTerminalAccessHelper.GetLandingPath). A WebView2
    /// navigation sends no X-Terminal-Code or X-Request-Code header, so the codes go in the query
    /// names the center and its relay read.
    /// </summary>
    private static string BuildStartPageUrl(ClientRuntimeSession session)
    {
        var landingPath = session.ApprovedRole == "Servis" ? "/Servis" : "/CihazUrun";
        return session.CenterBaseUrl.TrimEnd('/') + landingPath +
               "?__terminalCode=" + Uri.EscapeDataString(session.TerminalCode) +
               "&__requestCode=" + Uri.EscapeDataString(session.RequestCode);
    }

    /// <summary>
    /// The saved session only spares the next start a new request, so a session that cannot be
    /// saved (no protected key, an unwritable folder, a closing window) is left unsaved.
    /// </summary>
    private async Task SaveSessionAsync(string centerBaseUrl, string centerName, string requestCode, string approvedRole, string status)
    {
        try
        {
            await _clientSessionStore.SaveAsync(new PersistedClientSession
            {
                MachineName = Environment.MachineName,
                ApprovedRole = approvedRole,
                RequestCode = requestCode,
                CenterName = centerName,
                CenterBaseUrl = centerBaseUrl,
                Status = status
            }, _backgroundWork.Token);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
        }
    }
}
