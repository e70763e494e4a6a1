/*
 * Decides at startup whether the user may reach the main window. A session stored on disk for this
 * machine's hardware id is rechecked with the server. A confirmed session, or a session still
 * inside the three-day offline tolerance while the server is unreachable, opens MainWindow
 * directly. Otherwise the session is cleared and the login window is shown, and when the API is
 * down a valid local license file is also required.
 */
using System;
using System.Windows;
using ParakendeTakip.Services;
using ParakendeTakip.Models;
using Perakende.Camera;

namespace ParakendeTakip
{
    public partial class App : Application
    {
        /// <summary>
        /// Sunucuya ulasilamadiginda kayitli oturum en fazla 3 gun kabul edilir;
        /// siniri asan oturum yeniden giris ister.
        /// </summary>
        private static readonly TimeSpan OfflineSessionTolerance = TimeSpan.FromDays(3);

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Explicit shutdown keeps the app alive when the login dialog closes and before any
            // main window exists; it is switched to main-window close just before MainWindow is
            // shown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var licenseService = new LicenseService();
            var apiAuthService = new ParakendeTakip.Services.ApiAuthService(null);
            string currentHardwareId = licenseService.GetHardwareId();
            // Both forms come from the same hardware query: the raw id loads and matches the
            // session, and the hash identifies this machine to the session checks.
            string currentHardwareIdHash = SessionProtector.ComputeHardwareIdHash(currentHardwareId);

            CustomerSessionStore.LoadFromDisk(
                currentHardwareId,
                currentHardwareIdHash);

            // Both checks must pass before any network call; a session for another machine goes
            // straight to login.
            if (CustomerSessionStore.HasActiveSessionForHardware(currentHardwareIdHash)
                && CustomerSessionStore.HasMatchingValidatedServerSession(currentHardwareId))
            {
                var sessionValidation = await apiAuthService.RecheckSessionAsync(
                    CustomerSessionStore.Current!,
                    currentHardwareId,
                    currentHardwareIdHash);

                if (sessionValidation.IsValid && sessionValidation.Response != null)
                {
                    CustomerSessionStore.MarkServerValidationSucceeded(
                        sessionValidation.Response,
                        currentHardwareId);
                    ShutdownMode = ShutdownMode.OnMainWindowClose;
                    var mainWindow = new ParakendeServisDesktop.MainWindow();
                    MainWindow = mainWindow;
                    mainWindow.Show();
                    return;
                }

                // Offline acceptance does not call MarkServerValidationSucceeded, so the stored
                // validation state is left as it was.
                if (sessionValidation.IsOffline &&
                    CustomerSessionStore.IsWithinOfflineTolerance(OfflineSessionTolerance))
                {
                    ShutdownMode = ShutdownMode.OnMainWindowClose;
                    var mainWindow = new ParakendeServisDesktop.MainWindow();
                    MainWindow = mainWindow;
                    mainWindow.Show();
                    return;
                }

                // A rejected session, or an offline one past the tolerance, is removed so the
                // login flow starts clean.
                CustomerSessionStore.Clear();
            }

            // With the API down, a successful login is not enough; the license file on disk must
            // also validate against this hardware.
            if (!await apiAuthService.IsApiAvailableAsync())
            {
                // ShowDialog returns null or false when the dialog closes without success; only
                // true continues.
                bool? loginResult = new LicenseWindow().ShowDialog();
                if (loginResult != true)
                {
                    Shutdown();
                    return;
                }

                if (!licenseService.IsLicenseValid())
                {
                    Shutdown();
                    return;
                }
            }
            else
            {
                bool? loginResult = new LicenseWindow().ShowDialog();
                if (loginResult != true)
                {
                    Shutdown();
                    return;
                }
            }

            ShutdownMode = ShutdownMode.OnMainWindowClose;
            var authenticatedWindow = new ParakendeServisDesktop.MainWindow();
            MainWindow = authenticatedWindow;
            authenticatedWindow.Show();
        }
    }
}
