/*
 * Hosts the local retail service web app in a WebView2 window and manages the server process
 * behind it. On first load it checks for updates: a found update blocks startup and leaves the
 * download panel showing. Otherwise it starts the bundled server executable, polls its local URL
 * until it answers and then navigates the browser there. Closing takes two passes: the first close
 * is cancelled, the server is told to shut down over standard input, the close activity and
 * optional logout run, and a queued second close is let through. Activity reporting runs only when
 * the constructor finds a complete stored session.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ParakendeTakip.Models;
using ParakendeTakip.Services;
using ParakendeTakip.Updates;

namespace ParakendeServisDesktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaced on every restart in StartServer; OnClosing writes the shutdown command to
        /// whichever instance is current, and OnClosed disposes it.
        /// </summary>
        private Process? serverProcess;
        private const string ServerUrl = "http://localhost:7047";
        private readonly UpdateCheckService _updateCheckService = new();
        private readonly UpdateDownloadService _updateDownloadService = new();
        private AppUpdateManifest? _latestUpdateManifest;
        private bool _isUpdateAvailable;
        /// <summary>
        /// True when the update was found by the startup gate; it changes the panel texts and keeps
        /// the download button disabled after a successful download.
        /// </summary>
        private bool _isStartupBlockedByUpdate;
        /// <summary>
        /// Loaded can fire more than once in WPF; this flag makes the update gate and server start
        /// run only on the first one.
        /// </summary>
        private bool _startupCompleted;
        /// <summary>
        /// Set while the shutdown sequence runs; it blocks repeated close requests and stops the
        /// exit-code-73 handler from starting a new server.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// Lets the queued second Close pass through OnClosing without being cancelled.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// Set only by the exit button, so closing the window any other way keeps the stored
        /// session.
        /// </summary>
        private bool _logoutOnClose;
        /// <summary>
        /// Null when the constructor finds no complete session, and every activity call is skipped
        /// then.
        /// </summary>
        private readonly DesktopActivityService? _activity;
        /// <summary>
        /// Static, so the client outlives and is shared across window instances.
        /// </summary>
        private static readonly HttpClient ActivityHttp = new()
        {
            BaseAddress = new Uri("https://panel.example")
        };

        public MainWindow()
        {
            InitializeComponent();
            var session = CustomerSessionStore.Current;
            var deviceHardwareId = CustomerSessionStore.PersistedHardwareId;
            // Activity is enabled only when the session succeeded, belongs to this program,
            // carries customer, user and license ids, and a persisted hardware id exists; any gap
            // leaves _activity null.
            if (session?.Success == true && session.ProgramName == "PerakendeTakip" &&
                session.CustomerId.HasValue && session.UserId.HasValue && session.LicenseId.HasValue &&
                !string.IsNullOrWhiteSpace(deviceHardwareId))
            {
                var identity = new DesktopActivityIdentity(
                    session.CustomerId.Value,
                    session.UserId.Value,
                    session.LicenseId.Value,
                    deviceHardwareId,
                    SessionProtector.ComputeHardwareIdHash(deviceHardwareId));
                var appVersion = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "";
                _activity = new DesktopActivityService(
                    ActivityHttp,
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PerakendeTakip", "activity-outbox"),
                    identity,
                    appVersion);
            }
            txtCurrentUser.Text = BuildCurrentUserText();
            txtLicenseRemaining.Text = BuildLicenseRemainingText();
            // Startup work waits for Loaded, so the window is already shown before the update
            // check and server start begin.
            Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_startupCompleted)
            {
                return;
            }

            _startupCompleted = true;
            await RunStartupUpdateGateAsync();
        }

        private void StartServer()
        {
            try
            {
                string exePath =
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Server", "PerakendeSatis.exe");

                // When the executable is missing, only a message is shown; the caller still polls
                // the URL and ends with the server-start failure message.
                if (!File.Exists(exePath))
                {
                    MessageBox.Show(
                        "Server bulunamadı:\n" + exePath);
                    return;
                }
                // UseShellExecute must be false for redirected standard input and for the
                // Environment settings below; standard input carries the shutdown command from
                // OnClosing.
                serverProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = exePath,
                        WorkingDirectory = Path.GetDirectoryName(exePath),
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardInput = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    },
                };
                // A local copy, so the Exited handler keeps referring to this process even after a
                // restart assigns a new one to serverProcess.
                var managedProcess = serverProcess;
                managedProcess.StartInfo.Environment["PERAKENDE_DESKTOP_CONTROL"] = "1";
                // Without EnableRaisingEvents the Exited event would never fire.
                managedProcess.EnableRaisingEvents = true;
                managedProcess.Exited += (_, _) =>
                {
                    // Only exit code 73 triggers a restart; after any other exit the window keeps
                    // pointing at a stopped server.
                    if (managedProcess.ExitCode != 73)
                    {
                        return;
                    }

                    // Exited arrives on a worker thread, so the restart is marshalled to the UI
                    // thread, where StartServer and the WebView calls must run.
                    _ = Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        // During the close sequence the server is expected to exit, so no restart
                        // happens.
                        if (_closing)
                        {
                            return;
                        }

                        managedProcess.Dispose();
                        StartServer();
                        // Polls the new server and navigates to it once it answers, which also
                        // records another open event.
                        await InitializeWebViewAsync();
                    }));
                };
                managedProcess.Start();
                managedProcess.StandardInput.AutoFlush = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private async Task InitializeWebViewAsync()
        {
            // CoreWebView2 exists only after this await, so the camera bridge is attached
            // afterwards.
            await webView.EnsureCoreWebView2Async();
            Perakende.Camera.ServiceCameraBridge.Attach(webView.CoreWebView2, ServerUrl);

            using HttpClient client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(2)
            };

            // Polls up to 40 times. Each try waits at most 2 s for a reply and then 500 ms, so a
            // server that never answers gets about 20 s (fast refusals) to 100 s (timeouts) before
            // the failure message.
            for (int i = 0; i < 40; i++)
            {
                try
                {
                    // Refused connections and timeouts throw and land in the catch, which waits
                    // and retries; a non-success status is retried the same way.
                    var response = await client.GetAsync(ServerUrl);

                    if (response.IsSuccessStatusCode)
                    {
                        webView.CoreWebView2.Navigate(ServerUrl);
                        if (_activity != null)
                        {
                            // Fire-and-forget: the open event is not awaited, so reporting does
                            // not delay navigation.
                            _ = _activity.RecordOpenAsync();
                        }
                        return;
                    }

                    await Task.Delay(500);
                }
                catch
                {
                    await Task.Delay(500);
                }
            }

            // Reached only after all 40 tries fail; the WebView stays on its blank page.
            MessageBox.Show("Server başlatılamadı.");
        }

        private async Task RunStartupUpdateGateAsync()
        {
            // The browser is hidden until the gate passes, so the user sees only the update status
            // panel.
            webView.Visibility = Visibility.Collapsed;
            ShowStartupUpdateCheckStatus();

            // A true result means a mandatory update was found; the server is never started, and
            // the panel with the download button stays visible.
            if (await CheckForUpdatesAsync(blockStartupWhenAvailable: true))
            {
                return;
            }

            updateInfoPanel.Visibility = Visibility.Collapsed;
            StartServer();
            webView.Visibility = Visibility.Visible;
            await InitializeWebViewAsync();
        }

        private void ShowStartupUpdateCheckStatus()
        {
            txtUpdateVersion.Text = "Guncelleme kontrol ediliyor...";
            txtUpdateNotes.Text = "Server baslatilmadan once en guncel surum kontrol ediliyor.";
            txtUpdateNotes.Visibility = Visibility.Visible;
            txtUpdateStatus.Text = string.Empty;
            txtUpdateStatus.Visibility = Visibility.Collapsed;
            btnDownloadUpdate.IsEnabled = false;
            updateInfoPanel.Visibility = Visibility.Visible;
        }

        private async Task CheckForUpdatesSilentlyAsync()
        {
            try
            {
                await CheckForUpdatesAsync(blockStartupWhenAvailable: false);
            }
            catch
            {
                // Update check basarisizsa program calismaya devam etmelidir.
            }
        }

        /// <summary>
        /// Returns true only when an update is available and blocking was requested. A failed
        /// check, no update or a missing manifest returns false and leaves the earlier update state
        /// as it was.
        /// </summary>
        private async Task<bool> CheckForUpdatesAsync(bool blockStartupWhenAvailable)
        {
            var result = await _updateCheckService.CheckForUpdatesAsync();

            if (!result.Success || !result.IsUpdateAvailable || result.Manifest == null)
            {
                return false;
            }

            _latestUpdateManifest = result.Manifest;
            _isUpdateAvailable = true;
            _isStartupBlockedByUpdate = blockStartupWhenAvailable;

            // Dispatcher.Invoke runs the panel refresh on the UI thread, synchronously if the code
            // is already there.
            Dispatcher.Invoke(UpdateUpdateInfoPanel);
            return blockStartupWhenAvailable;
        }

        private void UpdateUpdateInfoPanel()
        {
            // With no update available, the whole panel is hidden.
            if (!_isUpdateAvailable || _latestUpdateManifest == null)
            {
                updateInfoPanel.Visibility = Visibility.Collapsed;
                txtUpdateNotes.Visibility = Visibility.Collapsed;
                txtUpdateStatus.Visibility = Visibility.Collapsed;
                return;
            }

            txtUpdateVersion.Text = _isStartupBlockedByUpdate
                ? "Zorunlu guncelleme mevcut: " + _latestUpdateManifest.Version
                : "Yeni surum mevcut: " + _latestUpdateManifest.Version;

            // A blocking update always shows notes text: the fixed warning alone when the manifest
            // has no notes, or the warning appended after the trimmed notes.
            if (string.IsNullOrWhiteSpace(_latestUpdateManifest.Notes))
            {
                txtUpdateNotes.Text = _isStartupBlockedByUpdate
                    ? "Guncelleme yapilmadan server baslatilmayacak."
                    : string.Empty;
                txtUpdateNotes.Visibility = _isStartupBlockedByUpdate ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                txtUpdateNotes.Text = _isStartupBlockedByUpdate
                    ? _latestUpdateManifest.Notes.Trim() + "\n\nGuncelleme yapilmadan server baslatilmayacak."
                    : _latestUpdateManifest.Notes.Trim();
                txtUpdateNotes.Visibility = Visibility.Visible;
            }

            txtUpdateStatus.Text = string.Empty;
            txtUpdateStatus.Visibility = Visibility.Collapsed;
            btnDownloadUpdate.IsEnabled = true;
            updateInfoPanel.Visibility = Visibility.Visible;
        }

        private async void BtnDownloadUpdate_Click(object sender, RoutedEventArgs e)
        {
            // There is nothing to download until a check has stored a manifest.
            if (_latestUpdateManifest == null) return;

            var downloadedWhileBlocked = false;
            try
            {
                btnDownloadUpdate.IsEnabled = false;
                txtUpdateStatus.Text = "Update paketi indiriliyor...";
                txtUpdateStatus.Visibility = Visibility.Visible;

                // Download and extraction run in order; a failure at either step shows its error
                // message and stops, and the finally block re-enables the button for another try.
                var downloadResult = await _updateDownloadService.DownloadAsync(_latestUpdateManifest);

                if (!downloadResult.Success)
                {
                    txtUpdateStatus.Text = downloadResult.ErrorMessage;
                    return;
                }

                txtUpdateStatus.Text = "Zip indirildi, paket aciliyor...";

                // FilePath is taken as set whenever the download reports success.
                var extractResult = await _updateDownloadService.ZipExtractAsync(
                    _latestUpdateManifest,
                    downloadResult.FilePath!);

                if (!extractResult.Success)
                {
                    txtUpdateStatus.Text = extractResult.ErrorMessage;
                    return;
                }

                txtUpdateStatus.Text = _isStartupBlockedByUpdate
                    ? "Guncelleme indirildi. Klasor aciliyor; guncellemeyi uygulayip uygulamayi yeniden baslatin."
                    : "Guncelleme indirildi. Klasor aciliyor...";

                // Opens the extracted folder through the shell, which shows it in the file
                // manager; applying the update is left to the user.
                if (Directory.Exists(extractResult.ExtractedPath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = extractResult.ExtractedPath,
                        UseShellExecute = true
                    });
                }

                // For a mandatory update the server stays stopped; the user must apply the files
                // and restart the app.
                if (_isStartupBlockedByUpdate)
                {
                    btnDownloadUpdate.IsEnabled = false;
                    downloadedWhileBlocked = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                txtUpdateStatus.Text = "Update hatasi: " + ex.Message;
            }
            finally
            {
                // A mandatory update that is already downloaded and opened is not offered again.
                btnDownloadUpdate.IsEnabled = !downloadedWhileBlocked;
            }
        }
        private void BtnExitApp_Click(object sender, RoutedEventArgs e)
        {
            // Marks that the stored session should be cleared once the close sequence finishes.
            _logoutOnClose = true;
            Close();
        }

        private static string BuildCurrentUserText()
        {
            // Falls back to a generic label when no user name was stored.
            var userName = CustomerSessionStore.PersistedUserName;
            if (!string.IsNullOrWhiteSpace(userName))
            {
                return userName.Trim();
            }

            return "Kullanici";
        }

        private static string BuildLicenseRemainingText()
        {
            var session = CustomerSessionStore.Current;
            if (session == null)
            {
                return "Lisans bilgisi yok";
            }

            // Unlimited licenses are checked before the date, so their expiry date is never read.
            if (session.IsUnlimited)
            {
                return "Lisans: Sinirsiz";
            }

            if (!session.ExpireDate.HasValue)
            {
                return "Lisans: Tarih yok";
            }

            // Both sides are whole dates, so the time of day is ignored: expiring tomorrow gives 1
            // and "Lisans: 1 gun", today gives 0, and yesterday gives -1.
            int days = (session.ExpireDate.Value.Date - DateTime.Today).Days;
            if (days < 0)
            {
                return "Lisans: Sure doldu";
            }

            if (days == 0)
            {
                return "Lisans: Bugun bitiyor";
            }

            return $"Lisans: {days} gun";
        }

        protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            if (_allowClose)
            {
                return;
            }

            // Cancelled up front because the handler returns to WPF at its first await, before the
            // shutdown work finishes.
            e.Cancel = true;
            if (_closing)
            {
                return;
            }

            _closing = true;
            // Disabling the window keeps the user from working in the app while the server shuts
            // down.
            IsEnabled = false;
            Title = "Kapanis yedegi tamamlanip program kapatiliyor...";
            try
            {
                if (serverProcess != null && !serverProcess.HasExited)
                {
                    // Asks the server to stop itself over redirected standard input, then waits up
                    // to 110 s; a timeout throws OperationCanceledException, which the catch turns
                    // into a message and a re-enabled window.
                    await serverProcess.StandardInput.WriteLineAsync("shutdown");
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(110));
                    await serverProcess.WaitForExitAsync(timeout.Token);
                }
                if (_activity != null)
                {
                    // Unlike the open event, the close event is awaited, so a failure here also
                    // aborts the close.
                    await _activity.RecordCloseAsync();
                }
                if (_logoutOnClose)
                {
                    // The session is cleared only after server shutdown and activity reporting
                    // succeed, so a failed close keeps the user logged in.
                    CustomerSessionStore.Clear();
                }

                _allowClose = true;
                // Queued, because a window cannot be closed from inside its own Closing handler,
                // which is where this still runs when nothing above had to be awaited.
                Dispatcher.BeginInvoke(new Action(Close));
            }
            catch (Exception ex)
            {
                // Resetting the flags lets the user try closing again.
                _closing = false;
                IsEnabled = true;
                Title = "Parakende Elektronik Servis Sistemi";
                MessageBox.Show(
                    "Program guvenli bicimde kapatilamadi. Islem veya yedek gonderimi bitince tekrar deneyin.\n" + ex.Message);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Releases the handle of the last server process started; Dispose does not kill the
            // process.
            serverProcess?.Dispose();
            base.OnClosed(e);
        }
    }
}
