/*
 * Keeps this application registered with a remote pairing registry over HTTP and passes the
 * registry's pairing codes to MobileAccessService. As a hosted background service it registers
 * once at startup and then posts heartbeats on a timer. StartPairingAsync registers again before
 * asking the registry for a code. Each register, heartbeat and pairing outcome updates one shared
 * status object under a lock, and ResolveCurrentStatus hands out copies of it. Settings are
 * normalized once in the constructor, with defaults taken from the machine's names and IPv4
 * address. HTTP, timeout and invalid-operation failures are stored as the last error and logged
 * instead of being rethrown.
 */
using PerakendeSatis.Models;
using System.Net.Http.Json;

namespace PerakendeSatis.Services;

public sealed record PairedMobileDeviceInfo(
    string DeviceFingerprint,
    string DisplayName,
    string AppId,
    DateTime PairedAt,
    DateTime? LastSeenAt);

public sealed record MobilePairResult(
    bool IsSuccess,
    string AccessToken,
    string Message)
{
    public static MobilePairResult Success(string accessToken, string message) => new(true, accessToken, message);
    /// <summary>
    /// A failed result carries an empty token, so IsSuccess is the only field that tells the
    /// outcomes apart.
    /// </summary>
    public static MobilePairResult Fail(string message) => new(false, string.Empty, message);
}

public sealed record MobileAccessValidationResult(
    bool IsValid,
    string DeviceFingerprint,
    string Message)
{
    public static MobileAccessValidationResult Success(string deviceFingerprint) => new(true, deviceFingerprint, string.Empty);
    public static MobileAccessValidationResult Fail(string message) => new(false, string.Empty, message);
}

public sealed class PairingRegistryClientService : BackgroundService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly AppOperationLogService _logService;
    private readonly MobileAccessService _mobileAccessService;
    private readonly PairingRegistrySettings _settings;
    /// <summary>
    /// Guards every read and write of _status. The background loop and callers of the public
    /// methods can touch it concurrently.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// Mutable and shared. It leaves the class only as a copy made by ResolveCurrentStatus.
    /// </summary>
    private PairingRegistryClientStatus _status = new();

    public PairingRegistryClientService(
        IHttpClientFactory httpClientFactory,
        Microsoft.Extensions.Options.IOptions<PairingRegistrySettings> settings,
        AppOperationLogService logService,
        MobileAccessService mobileAccessService)
    {
        _httpClientFactory = httpClientFactory;
        // Settings must be normalized before BuildInitialStatus runs, because the initial status
        // copies the normalized values.
        _settings = NormalizeSettings(settings.Value);
        _logService = logService;
        _mobileAccessService = mobileAccessService;
        _status = BuildInitialStatus();
    }

    public async Task<bool> RegisterCenterAsync(CancellationToken cancellationToken = default)
    {
        // UpdateStatus always assigns lastError, so this disabled path also clears any earlier
        // error.
        if (!_settings.IsEnabled)
        {
            UpdateStatus(isRegistered: false);
            return false;
        }

        try
        {
            using var client = CreateClient();
            // Registration and heartbeat send the same body built by BuildHeartbeatRequest.
            var response = await client.PostAsJsonAsync("api/pairing/register-center", BuildHeartbeatRequest(), cancellationToken);
            // Any non-2xx status throws HttpRequestException here and is handled by the catch as a
            // failed registration.
            response.EnsureSuccessStatusCode();

            UpdateStatus(
                isRegistered: true,
                lastRegisterAtUtc: DateTime.UtcNow,
                lastError: null);

            await WriteLogAsync("Pairing registry register basarili.", 200);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            UpdateStatus(isRegistered: false, lastError: ex.Message);
            await WriteLogAsync($"Pairing registry register hatasi: {ex.Message}", 503);
            return false;
        }
    }

    public async Task<bool> SendHeartbeatAsync(CancellationToken cancellationToken = default)
    {
        if (!_settings.IsEnabled)
        {
            // Unlike RegisterCenterAsync, a disabled heartbeat leaves the status untouched.
            return false;
        }

        try
        {
            using var client = CreateClient();
            var response = await client.PostAsJsonAsync("api/pairing/heartbeat", BuildHeartbeatRequest(), cancellationToken);
            response.EnsureSuccessStatusCode();

            UpdateStatus(
                isRegistered: true,
                lastHeartbeatAtUtc: DateTime.UtcNow,
                lastError: null);

            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Passing null does not erase the previous heartbeat time, because UpdateStatus only
            // writes values that are present.
            UpdateStatus(
                isRegistered: false,
                lastHeartbeatAtUtc: null,
                lastError: ex.Message);

            await WriteLogAsync($"Pairing registry heartbeat hatasi: {ex.Message}", 503);
            return false;
        }
    }

    public async Task<MobilePairingResult> StartPairingAsync(CancellationToken cancellationToken = default)
    {
        if (!_settings.IsEnabled)
        {
            return new MobilePairingResult
            {
                Success = false,
                Message = "Pairing registry devre disi."
            };
        }

        // The result is ignored, so a code is requested even if registration failed. That failure
        // is already recorded in the status and the log.
        await RegisterCenterAsync(cancellationToken);

        try
        {
            using var client = CreateClient();
            var response = await client.PostAsJsonAsync(
                "api/pairing/start",
                new StartPairingRequest
                {
                    CenterId = _settings.CenterId
                },
                cancellationToken);

            // The status code is not checked, so any body that deserializes, including an error
            // payload, is returned as is. The HTTP-code message below is used only when the body
            // reads as null.
            var payload = await response.Content.ReadFromJsonAsync<MobilePairingResult>(cancellationToken);
            if (payload != null)
            {
                if (payload.Success)
                {
                    // Only successful results reach MobileAccessService, together with their
                    // expiry time.
                    _mobileAccessService.RegisterTemporaryPairingCode(payload.PairCode, payload.ExpiresAtUtc);
                }

                return payload;
            }

            return new MobilePairingResult
            {
                Success = false,
                Message = $"Pairing cevabi okunamadi. HTTP {(int)response.StatusCode}"
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or System.Text.Json.JsonException)
        {
            // Only the error is updated here. IsRegistered and the timestamps keep their current
            // values.
            UpdateStatus(lastError: ex.Message);
            await WriteLogAsync($"Pairing code olusturma hatasi: {ex.Message}", 503);
            return new MobilePairingResult
            {
                Success = false,
                Message = ex.Message
            };
        }
    }

    public PairingRegistryClientStatus ResolveCurrentStatus()
    {
        lock (_stateLock)
        {
            // The copy is taken under the lock, so callers get a consistent snapshot and cannot
            // change the shared status.
            return new PairingRegistryClientStatus
            {
                IsEnabled = _status.IsEnabled,
                IsRegistered = _status.IsRegistered,
                CenterId = _status.CenterId,
                CenterName = _status.CenterName,
                LocalApiBaseUrl = _status.LocalApiBaseUrl,
                RegistryBaseUrl = _status.RegistryBaseUrl,
                LastRegisterAtUtc = _status.LastRegisterAtUtc,
                LastHeartbeatAtUtc = _status.LastHeartbeatAtUtc,
                LastError = _status.LastError
            };
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_settings.IsEnabled)
        {
            await WriteLogAsync("Pairing registry istemcisi devre disi.", 200);
            return;
        }

        await RegisterCenterAsync(stoppingToken);

        // The interval is at least 10 seconds, so a configured 5 gives 10-second ticks.
        // PeriodicTimer does not tick immediately, so the first heartbeat follows registration by
        // one full interval.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(10, _settings.HeartbeatIntervalSeconds)));
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // On shutdown this throws OperationCanceledException, which ends the loop in the
                // catch below.
                var hasNext = await timer.WaitForNextTickAsync(stoppingToken);
                if (!hasNext)
                {
                    break;
                }

                // A failed heartbeat returns false and is logged. The loop keeps going and retries
                // on the next tick.
                await SendHeartbeatAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private HttpClient CreateClient()
    {
        // Each call gets a fresh named client and sets its base address and timeout. Callers
        // dispose it through using.
        var client = _httpClientFactory.CreateClient(nameof(PairingRegistryClientService));
        client.BaseAddress = new Uri(_settings.RegistryBaseUrl);
        client.Timeout = TimeSpan.FromSeconds(10);
        return client;
    }

    /// <summary>
    /// RemoteBaseUrl and LocalBaseUrl both carry the local API address.
    /// </summary>
    private CenterHeartbeatRequest BuildHeartbeatRequest() => new()
    {
        CenterId = _settings.CenterId,
        CenterName = _settings.CenterName,
        RemoteBaseUrl = _settings.LocalApiBaseUrl,
        LocalBaseUrl = _settings.LocalApiBaseUrl,
        Application = "PerakendeTakip",
        Version = typeof(Program).Assembly.GetName().Version?.ToString()
    };

    private PairingRegistryClientStatus BuildInitialStatus() => new()
    {
        IsEnabled = _settings.IsEnabled,
        IsRegistered = false,
        CenterId = _settings.CenterId,
        CenterName = _settings.CenterName,
        LocalApiBaseUrl = _settings.LocalApiBaseUrl,
        RegistryBaseUrl = _settings.RegistryBaseUrl
    };

    /// <summary>
    /// A null argument leaves that field as it is, except lastError, which is always assigned. Any
    /// call that omits it therefore clears the stored error.
    /// </summary>
    private void UpdateStatus(
        bool? isRegistered = null,
        DateTime? lastRegisterAtUtc = null,
        DateTime? lastHeartbeatAtUtc = null,
        string? lastError = null)
    {
        lock (_stateLock)
        {
            if (isRegistered.HasValue)
            {
                _status.IsRegistered = isRegistered.Value;
            }

            if (lastRegisterAtUtc.HasValue)
            {
                _status.LastRegisterAtUtc = lastRegisterAtUtc;
            }

            if (lastHeartbeatAtUtc.HasValue)
            {
                _status.LastHeartbeatAtUtc = lastHeartbeatAtUtc;
            }

            _status.LastError = lastError;
        }
    }

    private async Task WriteLogAsync(string details, int statusCode)
    {
        // Logging failures are swallowed so they cannot break the registration, heartbeat or
        // pairing flows.
        try
        {
            await _logService.WriteAsync(new AppOperationLogEntry
            {
                Timestamp = DateTime.Now,
                Method = "PAIRING",
                Path = "/api/pairing",
                QueryString = string.Empty,
                StatusCode = statusCode,
                DurationMs = 0,
                IpAddress = "-",
                Endpoint = nameof(PairingRegistryClientService),
                Details = details
            });
        }
        catch
        {
        }
    }

    private static PairingRegistrySettings NormalizeSettings(PairingRegistrySettings settings)
    {
        // The registry URL gets a trailing slash so relative paths like api/pairing/start append
        // to it. Without the slash, Uri resolution would replace the last path segment.
        settings.RegistryBaseUrl = NormalizeBaseUrl(settings.RegistryBaseUrl, "https://registry.example");
        // The default ID joins the machine name and the DNS host name with a hyphen.
        settings.CenterId = string.IsNullOrWhiteSpace(settings.CenterId) ? BuildDefaultCenterId() : settings.CenterId.Trim();
        settings.CenterName = string.IsNullOrWhiteSpace(settings.CenterName) ? Environment.MachineName : settings.CenterName.Trim();
        settings.LocalApiBaseUrl = NormalizeBaseUrl(settings.LocalApiBaseUrl, BuildDefaultLocalApiBaseUrl());
        // Values below 10 are raised to 10, so 0 or a negative value becomes 10 seconds.
        settings.HeartbeatIntervalSeconds = Math.Max(10, settings.HeartbeatIntervalSeconds);
        return settings;
    }

    private static string NormalizeBaseUrl(string value, string fallback)
    {
        var normalized = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        return normalized.TrimEnd('/') + "/";
    }

    private static string BuildDefaultCenterId()
    {
        var machineName = Environment.MachineName;
        var hostName = System.Net.Dns.GetHostName();
        return $"{machineName}-{hostName}".Trim();
    }

    private static string BuildDefaultLocalApiBaseUrl()
    {
        // Takes the first non-loopback IPv4 address from the host's DNS entry. IPv6 and loopback
        // addresses are skipped.
        var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName())
            .AddressList
            .FirstOrDefault(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(x))?
            .ToString();

        // Port 7047 is used in both cases. The localhost fallback applies only when no suitable
        // IPv4 address exists.
        return string.IsNullOrWhiteSpace(host)
            ? "http://localhost:7047"
            : $"http://{host}:7047";
    }
}
