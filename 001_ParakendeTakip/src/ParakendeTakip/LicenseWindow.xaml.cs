/*
 * Gates program start behind the licence panel. The constructor reads this computer's hardware id
 * once, shows it, and the same value goes with every login and registration request. On load the
 * window probes the panel and unlocks the licence-key tab only when the probe fails. Registration
 * never closes the dialog; it only prepares a later login. SetBusy brackets each network call, so
 * a second click cannot start an overlapping request.
 */
using System;
using System.Windows;
using ParakendeTakip.Services;

namespace ParakendeTakip
{
    /// <summary>
    /// Start-up login dialog. Returns true only after a panel login whose session was stored, or,
    /// while the panel cannot be reached, after a licence key valid for this computer was saved.
    /// </summary>
    public partial class LicenseWindow : Window
    {
        /// <summary>
        /// Supplies the hardware id shown in the window and the offline key check and save.
        /// </summary>
        private readonly LicenseService _licenseService = new();
        /// <summary>
        /// Talks to the licence panel for the availability probe, login and registration.
        /// </summary>
        private readonly ApiAuthService _apiAuthService = new(null);
        /// <summary>
        /// Read once in the constructor and sent unchanged with login and registration, so the
        /// panel sees the same value the user is shown.
        /// </summary>
        private readonly string _hardwareId;

        public LicenseWindow()
        {
            InitializeComponent();
            _hardwareId = _licenseService.GetHardwareId();
            txtHardwareId.Text = _hardwareId;
            // The panel probe waits for Loaded rather than running in the constructor, because a
            // constructor cannot await.
            Loaded += LicenseWindow_Loaded;
        }

        private async void LicenseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The licence key is only an answer to an unreachable panel.
            if (!await _apiAuthService.IsApiAvailableAsync())
            {
                tabLicenseKey.IsEnabled = true;
                txtStatus.Text = "Lisans paneline ulasilamadi. Giris yapilamazsa lisans anahtari girilebilir.";
            }
        }

        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled until the finally block runs, which also covers the early
            // returns below.
            SetBusy(true);
            try
            {
                var response = await _apiAuthService.LoginAsync(txtLoginUserName.Text, txtLoginPassword.Password, _hardwareId);
                if (!response.Success)
                {
                    // The panel's own message is shown when it gives one; otherwise a fixed text
                    // is shown.
                    txtStatus.Text = response.ErrorMessage ?? "Giris islemi basarisiz oldu.";
                    return;
                }

                // Set drops a response that is expired, for another program or for other hardware.
                CustomerSessionStore.Set(response);
                // Reading Current back after Set turns a refused session into an error message
                // instead of a closed dialog.
                if (CustomerSessionStore.Current == null)
                {
                    txtStatus.Text = "Lisans oturumu gecersiz veya suresi dolmus.";
                    return;
                }

                // Setting DialogResult closes the window and returns true to the caller of
                // ShowDialog.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Exceptions from the request or from Set end here, so the window stays open for
                // another try.
                txtStatus.Text = "Giris sirasinda hata: " + ex.Message;
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true);
            try
            {
                var response = await _apiAuthService.RegisterAsync(
                    txtFirstName.Text,
                    txtLastName.Text,
                    txtPhone.Text,
                    txtRegisterUserName.Text,
                    txtRegisterPassword.Password,
                    txtEmail.Text,
                    _hardwareId);
                if (!response.Success)
                {
                    txtStatus.Text = response.ErrorMessage ?? "Kayit istegi basarisiz oldu.";
                    return;
                }

                // The trimmed user name is copied and the first tab is selected, so login starts
                // prefilled; the password is not copied and must be typed again.
                txtLoginUserName.Text = txtRegisterUserName.Text.Trim();
                tabs.SelectedIndex = 0;
                txtStatus.Text = "Kayit alindi. Giris yapabilirsiniz.";
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// The key is validated before it is written, so SaveLicense only ever receives a key that
        /// ValidateLicense accepted; this handler runs synchronously and does not call SetBusy.
        /// </summary>
        private void BtnSaveLicense_Click(object sender, RoutedEventArgs e)
        {
            string licenseText = txtLicenseKey.Text.Trim();
            if (!_licenseService.ValidateLicense(licenseText))
            {
                txtStatus.Text = "Lisans anahtari bu bilgisayar icin gecerli degil.";
                return;
            }

            try
            {
                _licenseService.SaveLicense(licenseText);
                // Only a successful save closes the dialog; a write failure keeps the window open
                // and shows the message.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Lisans kaydedilemedi: " + ex.Message;
            }
        }

        /// <summary>
        /// Toggles both network buttons together, so neither request can start while the other is
        /// pending.
        /// </summary>
        private void SetBusy(bool busy)
        {
            btnLogin.IsEnabled = !busy;
            btnRegister.IsEnabled = !busy;
        }
    }
}
