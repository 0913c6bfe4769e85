/*
 * Gives a modal editor for account, dialing, network, API key and Dynamics settings. The
 * constructor copies the given settings into the controls. Save checks the required SIP fields and
 * two numeric ranges, builds a fresh AccountSettings into Result, applies the start-with-Windows
 * choice right away and closes with DialogResult true. Cancel closes with false and leaves Result
 * null. The start-with-Windows checkbox is read from and written to the registry through
 * StartupManager, not stored in AccountSettings.
 */
using System;
using System.Windows;
using NorraTor.Core.Models;

namespace NorraTor
{
    /// <summary>
    /// Modal dialog that lets the user edit every <see cref="AccountSettings"/> property and
    /// choose whether the app launches with Windows.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private readonly AccountSettings _original;

        /// <summary>The edited settings; only valid when the dialog returned true.</summary>
        public AccountSettings Result { get; private set; }

        public SettingsWindow(AccountSettings current)
        {
            InitializeComponent();

            _original = current;
            // This runs after InitializeComponent because the named controls exist only once the
            // XAML has loaded.
            LoadFromSettings(current);
        }

        private void LoadFromSettings(AccountSettings s)
        {
            txtAccountName.Text = s.AccountName;
            txtSipServer.Text = s.SipServer;
            txtSipProxy.Text = s.SipProxy;
            txtUsername.Text = s.Username;
            txtDomain.Text = s.Domain;
            pwdPassword.Password = s.Password;
            txtDisplayName.Text = s.DisplayName;
            txtDeviceName.Text = s.DeviceName;
            chkAutoLogin.IsChecked = s.AutoLogin;
            // Shows the registry's current state, so the checkbox can differ from anything saved
            // in the settings file.
            chkStartWithWindows.IsChecked = StartupManager.IsEnabled();

            txtVoicemail.Text = s.VoicemailNumber;
            txtDialingPrefix.Text = s.DialingPrefix;
            txtDialPlan.Text = s.DialPlan;
            chkHideCallerId.IsChecked = s.HideCallerId;

            chkScreenPopEnabled.IsChecked = s.ScreenPopEnabled;
            txtScreenPopUrl.Text = s.ScreenPopUrlTemplate;

            // The combo item order must follow the SipTransportProtocol values. For example, value
            // 1 selects the second item, and Save casts the index back the same way.
            cmbTransport.SelectedIndex = (int)s.Transport;
            // Numbers are shown as text and parsed again, with range checks, in BtnSave_Click.
            txtLocalPort.Text = s.LocalSipPort.ToString();
            chkEncryptedMedia.IsChecked = s.EncryptedMedia;
            txtPublicAddress.Text = s.PublicAddress;
            txtStunServer.Text = s.StunServer;
            txtRegRefresh.Text = s.RegistrationRefreshSeconds.ToString();

            pwdApiKey.Password = s.ApiKey;

            // Dynamics must not be null here, or this line throws a NullReferenceException.
            txtDynamicsOrgUrl.Text = s.Dynamics.OrgUrl;
            txtDynamicsTenantId.Text = s.Dynamics.TenantId;
            txtDynamicsClientId.Text = s.Dynamics.ClientId;
            chkRememberSession.IsChecked = s.Dynamics.RememberSession;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Result is left unset, so callers must check the dialog result before reading it.
            DialogResult = false;
            Close();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Basic validation for the mandatory SIP fields
            if (string.IsNullOrWhiteSpace(txtSipServer.Text) ||
                string.IsNullOrWhiteSpace(txtUsername.Text) ||
                string.IsNullOrWhiteSpace(txtDomain.Text))
            {
                // Every failed check returns early. The dialog stays open and Result is not set.
                ShowValidationError("Servidor SIP, Usuario y Dominio son obligatorios.");
                return;
            }

            // Accepts 60 to 3600 inclusive. For example, "30" and "abc" are rejected, while "60"
            // and "3600" pass.
            if (!int.TryParse(txtRegRefresh.Text, out int refreshSeconds) || refreshSeconds < 60 || refreshSeconds > 3600)
            {
                ShowValidationError("El refresco de registro debe ser un número entre 60 y 3600 segundos.");
                return;
            }

            // 0 is allowed and, as the message says, means the port is picked automatically.
            if (!int.TryParse(txtLocalPort.Text, out int localPort) || localPort < 0 || localPort > 65535)
            {
                ShowValidationError("El puerto local debe ser un número entre 0 y 65535 (0 = automático).");
                return;
            }

            Result = new AccountSettings
            {
                AccountName = txtAccountName.Text.Trim(),
                SipServer = txtSipServer.Text.Trim(),
                SipProxy = txtSipProxy.Text.Trim(),
                Username = txtUsername.Text.Trim(),
                Domain = txtDomain.Text.Trim(),
                Password = pwdPassword.Password,
                DisplayName = txtDisplayName.Text.Trim(),
                DeviceName = string.IsNullOrWhiteSpace(txtDeviceName.Text) ? Environment.MachineName : txtDeviceName.Text.Trim(),
                AutoLogin = chkAutoLogin.IsChecked == true,
                VoicemailNumber = txtVoicemail.Text.Trim(),
                DialingPrefix = txtDialingPrefix.Text.Trim(),
                DialPlan = txtDialPlan.Text.Trim(),
                HideCallerId = chkHideCallerId.IsChecked == true,
                ScreenPopEnabled = chkScreenPopEnabled.IsChecked == true,
                ScreenPopUrlTemplate = txtScreenPopUrl.Text.Trim(),
                Transport = (SipTransportProtocol)cmbTransport.SelectedIndex,
                LocalSipPort = localPort,
                EncryptedMedia = chkEncryptedMedia.IsChecked == true,
                PublicAddress = txtPublicAddress.Text.Trim(),
                StunServer = txtStunServer.Text.Trim(),
                RegistrationRefreshSeconds = refreshSeconds,
                ApiKey = pwdApiKey.Password,
                Dynamics = new NorraTor.Core.Dynamics.DynamicsSettings
                {
                    OrgUrl = txtDynamicsOrgUrl.Text.Trim().TrimEnd('/'),
                    TenantId = txtDynamicsTenantId.Text.Trim(),
                    ClientId = txtDynamicsClientId.Text.Trim(),
                    RememberSession = chkRememberSession.IsChecked == true,
                },
            };

            // The startup choice is applied at once, separately from whatever the caller later
            // does with Result. Registry failures are swallowed inside StartupManager.
            StartupManager.SetEnabled(chkStartWithWindows.IsChecked == true);

            DialogResult = true;
            Close();
        }

        private void ShowValidationError(string message)
        {
            // A later error replaces the text. This class never hides the message again.
            txtValidationError.Text = message;
            txtValidationError.Visibility = Visibility.Visible;
        }
    }
}
