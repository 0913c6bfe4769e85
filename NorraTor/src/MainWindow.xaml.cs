/*
 * Runs the softphone's main window: it loads the saved account settings, starts the SIP transport
 * once the window has loaded, builds a SipCallManager on that transport and registers the
 * extension. Events from the call manager are moved onto the UI thread, where they set the status
 * text and then UpdateCallState, which sets the call panels and buttons from the manager's flags.
 * Incoming INVITEs reach the window through the transport's IncomingCall callback. Button clicks
 * call the manager and refresh the state afterwards. Contacts and History send numbers back into
 * the same CallAsync path, and Settings replaces, saves and re-registers the account.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using NorraTor.Audio;
using NorraTor.Core.Models;
using NorraTor.Core.Sip;
using NorraTor.Models;
using SIPSorcery.SIP;

namespace NorraTor;

/// <summary>
/// Ventana principal: carga los ajustes, arranca el transporte SIP, registra la extensión y
/// lleva las llamadas entrantes y salientes, además de abrir Contactos, Historial y Ajustes.
/// </summary>
public partial class MainWindow : Window
{
    private readonly SipTransportManager _transport = new();
    /// <summary>
    /// Answered calls are recorded in a NorraTor folder under the user's roaming application data.
    /// </summary>
    private readonly AnsweredCallsStore _answeredCalls = new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorraTor"));
    /// <summary>
    /// Read once when the window is built and replaced only when the Settings dialog is confirmed.
    /// </summary>
    private AccountSettings _settings = SettingsStore.Load();
    /// <summary>
    /// Set in StartAsync after the transport is up, so it is null until the Loaded handler has run;
    /// this is why Closed uses the ?. operator.
    /// </summary>
    private SipCallManager _calls = null!;
    /// <summary>
    /// Set by the login panel and never cleared, so a later Register after a change in Settings
    /// does not ask for the password again.
    /// </summary>
    private bool _passwordEntered;
    /// <summary>
    /// Number of the call that rang last, kept so that answering it can be recorded with the other
    /// party.
    /// </summary>
    private string? _incomingNumber;

    public MainWindow()
    {
        InitializeComponent();
        ShowAccount();
        Loaded += async (_, _) => await StartAsync();
        Closed += (_, _) =>
        {
            _calls?.Shutdown();
            _transport.Dispose();
        };
    }

    private async Task StartAsync()
    {
        // The transport has to be initialised before its SIPTransport is handed to the call
        // manager and before IncomingCall is hooked.
        await _transport.InitialiseAsync(_settings);
        // The manager gets a factory rather than a single end point, so it can create one whenever
        // it needs it.
        _calls = new SipCallManager(_transport.SIPTransport, () => new SilentAudioEndPoint());
        _transport.IncomingCall += OnIncomingCall;

        // Each handler goes through Ui, which runs on the UI thread and then brings the panels and
        // buttons up to date.
        _calls.StatusMessage += message => Ui(() => txtStatus.Text = message);
        _calls.ConsultStatusMessage += message => Ui(() => txtStatus.Text = message);
        _calls.RegistrationSucceeded += () => Ui(() => txtRegistration.Text = "Registrado");
        _calls.RegistrationFailed += error => Ui(() => txtRegistration.Text = $"No registrado: {error}");
        _calls.IncomingCallReceived += (number, name) => Ui(() => ShowIncomingCall(number, name));
        _calls.IncomingCallCancelled += () => Ui(() => txtStatus.Text = "Llamada perdida.");
        _calls.CallAnswered += () => Ui(() => txtStatus.Text = "En llamada.");
        // The ending events only need the refresh, so they invoke UpdateCallState directly.
        _calls.CallEnded += () => Dispatcher.Invoke(UpdateCallState);
        _calls.RemotePutOnHold += () => Ui(() => txtRemoteHold.Visibility = Visibility.Visible);
        _calls.RemoteTookOffHold += () => Ui(() => txtRemoteHold.Visibility = Visibility.Collapsed);
        _calls.ConsultCallAnswered += () => Ui(() => txtStatus.Text = "Consulta en curso.");
        _calls.ConsultCallEnded += () => Dispatcher.Invoke(UpdateCallState);

        // Registration starts only after every handler is attached, so its success or failure
        // reaches txtRegistration.
        Register();
    }

    /// <summary>Runs on the UI thread, then brings the panels and buttons in line with the call state.</summary>
    private void Ui(Action action) => Dispatcher.Invoke(() =>
    {
        action();
        UpdateCallState();
    });

    private void UpdateCallState()
    {
        incomingPanel.Visibility = _calls.HasPendingIncomingCall ? Visibility.Visible : Visibility.Collapsed;
        callPanel.Visibility = _calls.IsCallActive ? Visibility.Visible : Visibility.Collapsed;
        // Clears the far end's hold notice once no call is up, so the next call does not start
        // with it showing.
        if (!_calls.IsCallActive) txtRemoteHold.Visibility = Visibility.Collapsed;
        btnHold.Content = _calls.IsOnHold ? "Reanudar" : "Espera";
        btnMute.Content = _calls.IsMuted ? "Activar micro" : "Silenciar";
        btnCompleteTransfer.IsEnabled = _calls.IsConsultCallActive;
        btnCancelTransfer.IsEnabled = _calls.IsConsulting;
    }

    private void ShowAccount()
    {
        txtAccountName.Text = _settings.AccountName;
        Title = $"NorraTor - {_settings.AccountName}";
    }

    /// <summary>Registers the extension; with AutoLogin off the password is asked for first.</summary>
    private void Register()
    {
        if (!_settings.HasMinimumConfig)
        {
            txtStatus.Text = "Configura el servidor SIP, el usuario y el dominio en Ajustes.";
            return;
        }
        if (!_settings.AutoLogin && !_passwordEntered)
        {
            loginPanel.Visibility = Visibility.Visible;
            pwdLogin.Focus();
            return;
        }
        txtRegistration.Text = "Registrando...";
        // The dial panel is enabled as soon as registration is started, not when it succeeds, and
        // CallAsync uses that flag as its gate.
        _calls.StartRegistration(_settings);
        dialPanel.IsEnabled = true;
    }

    private void BtnLogin_Click(object sender, RoutedEventArgs e)
    {
        // The password is kept only in the in-memory settings, which Register then hands to
        // StartRegistration.
        _settings.Password = pwdLogin.Password;
        _passwordEntered = true;
        loginPanel.Visibility = Visibility.Collapsed;
        Register();
    }

    /// <summary>Called by the transport for each new INVITE: taken only when no call is up or ringing, else it gets 486.</summary>
    private bool OnIncomingCall(SIPRequest request) => Dispatcher.Invoke(() =>
    {
        // The check and NotifyIncomingCall run together inside one Dispatcher.Invoke, so a second
        // INVITE cannot pass the check before the first one is taken.
        if (_calls.IsCallActive || _calls.HasPendingIncomingCall) return false;
        _calls.NotifyIncomingCall(request);
        return true;
    });

    private void ShowIncomingCall(string number, string name)
    {
        _incomingNumber = number;
        // For example, name "Ana" with number "101" shows "Ana (101)", while a name equal to the
        // number shows the number alone.
        txtCaller.Text = name == number ? number : $"{name} ({number})";
        if (_settings.ScreenPopEnabled && !string.IsNullOrWhiteSpace(_settings.ScreenPopUrlTemplate))
        {
            // Every "{number}" in the template is replaced by the escaped number; for example,
            // "+34 600" becomes "%2B34%20600".
            var url = _settings.ScreenPopUrlTemplate.Replace("{number}", Uri.EscapeDataString(number));
            // UseShellExecute is needed for the URL to open in its default handler instead of
            // being run as a program path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }

    private async Task CallAsync(string number)
    {
        // Until the extension is registered the call manager has no account to call from.
        if (!dialPanel.IsEnabled) return;
        await _calls.CallAsync(number);
        UpdateCallState();
    }

    private async void BtnCall_Click(object sender, RoutedEventArgs e) => await CallAsync(txtNumber.Text.Trim());

    private async void BtnVoicemail_Click(object sender, RoutedEventArgs e) => await CallAsync(_settings.VoicemailNumber);

    private void BtnHangup_Click(object sender, RoutedEventArgs e)
    {
        // When no call is up, Hang up cancels a call that is still ringing out.
        if (_calls.IsCallActive) _calls.Hangup();
        else _calls.CancelOutgoingCall();
        UpdateCallState();
    }

    private async void BtnAnswer_Click(object sender, RoutedEventArgs e)
    {
        // The call is recorded only when the answer succeeds; CurrentSipCallId is read afterwards,
        // so it refers to the answered call.
        if (await _calls.AnswerAsync())
        {
            _answeredCalls.Add(new AnsweredCallEntry
            {
                SipCallId = _calls.CurrentSipCallId,
                OtherParty = _incomingNumber,
                AnsweredAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                DeviceName = _settings.DeviceName,
            });
            txtStatus.Text = "En llamada.";
        }
        UpdateCallState();
    }

    private void BtnReject_Click(object sender, RoutedEventArgs e)
    {
        _calls.RejectIncomingCall();
        UpdateCallState();
    }

    private async void BtnHold_Click(object sender, RoutedEventArgs e)
    {
        await _calls.ToggleHoldAsync();
        UpdateCallState();
    }

    private void BtnMute_Click(object sender, RoutedEventArgs e)
    {
        _calls.ToggleMute();
        UpdateCallState();
    }

    /// <summary>0-9 are DTMF events 0-9, * is 10 and # is 11.</summary>
    private async void Keypad_Click(object sender, RoutedEventArgs e)
    {
        // The handler takes clicks routed from inside its element, and any source that is not a
        // Button with a string Tag is ignored.
        if (e.OriginalSource is not Button { Tag: string key }) return;
        // For example, "5" sends 5 and "#" sends 11; any other Tag text reaches byte.Parse, which
        // throws FormatException on text that is not numeric.
        await _calls.SendDtmfAsync(key switch { "*" => 10, "#" => 11, _ => byte.Parse(key) });
    }

    private async void BtnBlindTransfer_Click(object sender, RoutedEventArgs e)
    {
        // The status changes only when the transfer is accepted, and the panels are left for the
        // call manager's later events to update.
        if (await _calls.BlindTransferAsync(txtTransfer.Text.Trim()))
            txtStatus.Text = "Transfiriendo...";
    }

    private async void BtnConsult_Click(object sender, RoutedEventArgs e)
    {
        await _calls.StartAttendedTransferAsync(txtTransfer.Text.Trim());
        UpdateCallState();
    }

    private async void BtnCompleteTransfer_Click(object sender, RoutedEventArgs e)
    {
        await _calls.CompleteAttendedTransferAsync();
        UpdateCallState();
    }

    private async void BtnCancelTransfer_Click(object sender, RoutedEventArgs e)
    {
        await _calls.CancelAttendedTransferAsync();
        UpdateCallState();
    }

    private void BtnContacts_Click(object sender, RoutedEventArgs e)
    {
        // The window is modeless and owned by this one; its CallRequested goes through CallAsync,
        // so it has the same registration gate.
        var contacts = new ContactsWindow(_settings) { Owner = this };
        contacts.CallRequested += async number => await CallAsync(number);
        contacts.Show();
    }

    private void BtnHistory_Click(object sender, RoutedEventArgs e)
    {
        var history = new HistoryWindow(_settings) { Owner = this };
        history.CallRequested += async number => await CallAsync(number);
        history.Show();
    }

    private void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SettingsWindow(_settings) { Owner = this };
        // Cancelling or closing the dialog leaves the current settings untouched.
        if (dialog.ShowDialog() != true) return;
        _settings = dialog.Result;
        // The new settings are saved and then applied: the title is updated and the extension is
        // registered again with them.
        SettingsStore.Save(_settings);
        ShowAccount();
        Register();
    }
}
