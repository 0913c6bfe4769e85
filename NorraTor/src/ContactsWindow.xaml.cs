/*
 * Builds this window's contact list by merging PBX extensions with Dynamics 365 and Outlook
 * contacts into one in-memory list, then projecting that list into display rows. When the window
 * loads, LoadContactsAsync clears the list and fetches the extensions. It then tries the Microsoft
 * sources silently, and the connect button retries them interactively. Every change of filter
 * mode, search text or loaded data goes through ApplyFilter, which rebuilds the rows from
 * _allContacts and _filterMode. A call button raises CallRequested with its number and then closes
 * the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorraTor.Core.Api;
using NorraTor.Core.Dynamics;
using NorraTor.Core.Models;
using NorraTor.Dynamics;

namespace NorraTor;

/// <summary>
/// Ventana que muestra la agenda de la centralita VPBX combinada con los
/// contactos de Microsoft Dynamics 365 y Outlook (si esta conectado). La
/// busqueda filtra la lista y el boton Llamar lanza la llamada.
/// </summary>
public partial class ContactsWindow : Window
{
    /// <summary>
    /// Read again on every load, so the API key and Dynamics configuration it holds at that moment
    /// decide which sources are queried.
    /// </summary>
    private readonly AccountSettings _settings;
    /// <summary>
    /// Merged list from all sources. A full load replaces it, and a Microsoft load replaces only
    /// the entries of the source that answered.
    /// </summary>
    private List<Contact> _allContacts = new List<Contact>();
    /// <summary>
    /// Starts as VpbxOnly because that is the enum's first value, so at first only PBX extensions
    /// are shown.
    /// </summary>
    private ContactFilterMode _filterMode;

    /// <summary>
    /// Carries the number to dial, and is raised just before the window closes.
    /// </summary>
    public event Action<string>? CallRequested;

    public ContactsWindow(AccountSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        // Paints the buttons for the default mode before any data arrives.
        UpdateFilterButtonsVisual();
        Loaded += async (_, _) => await LoadContactsAsync();
    }

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadContactsAsync();
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter(updateEmptyStatus: true);
    }

    private async Task LoadContactsAsync()
    {
        // Clears the rows and the list first, so rows from the previous load don't stay on screen
        // while new data is fetched.
        lstContacts.ItemsSource = null;
        _allContacts = new List<Contact>();
        HideDynamicsPrompt();
        HideStatus();

        string? vpbxError = null;

        // Agenda interna de la centralita. Solo tiene sentido si hay API Key.
        if (!string.IsNullOrWhiteSpace(_settings.ApiKey))
        {
            try
            {
                // The client is disposed when the try block ends, whether the request succeeds or
                // throws.
                using var client = new VpbxApiClient(_settings.ApiKey);
                var extensions = await client.GetExtensionsAsync();
                // The name falls back from DisplayName to Name to a generated label. For example,
                // an extension with both names blank and username 101 becomes "Extension 101".
                // Username is also the dial number.
                _allContacts.AddRange(extensions.Select(ext => new Contact
                {
                    Id = ext.ExtensionId,
                    Name = !string.IsNullOrWhiteSpace(ext.DisplayName) ? ext.DisplayName
                         : (!string.IsNullOrWhiteSpace(ext.Name) ? ext.Name : $"Extension {ext.Username}"),
                    Number = ext.Username,
                    Source = ContactSource.Vpbx
                }));
                // Shows the extensions right away without touching the status, so they appear
                // before the slower Microsoft lookups finish.
                ApplyFilter(updateEmptyStatus: false);
            }
            catch (Exception ex)
            {
                // Kept rather than shown now, and displayed only after the Microsoft sources have
                // been tried.
                vpbxError = $"Extensiones de centralita: {ex.Message}";
            }
        }

        // Agendas de Microsoft 365 (Dynamics 365 y Outlook).
        if (_settings.Dynamics.IsConfigured)
        {
            // Silent only. If no token can be had, the connect bar appears instead of a browser
            // window.
            await TryLoadMicrosoftContactsAsync(allowInteractive: false);
        }

        bool noVpbxConfigured = string.IsNullOrWhiteSpace(_settings.ApiKey);
        bool noMicrosoft365 = !_settings.Dynamics.IsConfigured;

        // A PBX error takes priority. Otherwise ApplyFilter decides between the no-match message
        // and no message.
        if (vpbxError != null)
        {
            ShowStatus(vpbxError);
        }
        else if (noVpbxConfigured && noMicrosoft365)
        {
            ShowStatus("No hay contactos. Configura una API Key de VPBX y/o Dynamics 365 en Ajustes.");
        }
        else
        {
            ApplyFilter(updateEmptyStatus: true);
        }
    }

    /// <summary>
    /// Intenta cargar los contactos de Dynamics 365 y de Outlook. Si el token
    /// silencioso no esta disponible devuelve NeedsSignIn y se muestra la
    /// opcion de conectar con el boton.
    /// </summary>
    private async Task TryLoadMicrosoftContactsAsync(bool allowInteractive)
    {
        HideDynamicsPrompt();
        bool needsSignIn = false;
        var problems = new List<string>();

        // One authentication object is shared by both services below.
        var app = await MicrosoftAuth.GetOrCreateAsync(_settings.Dynamics.ClientId, _settings.Dynamics.TenantId, _settings.Dynamics.RememberSession);

        try
        {
            var dynamics = new DynamicsContactsService(app, _settings.Dynamics.OrgUrl);
            var dynamicsResult = await dynamics.GetContactsAsync(allowInteractive);
            if (dynamicsResult.NeedsSignIn)
            {
                needsSignIn = true;
            }
            else
            {
                // Removing before adding means a retry through the connect button doesn't
                // duplicate Dynamics entries. A NeedsSignIn result leaves any earlier entries in
                // place.
                _allContacts.RemoveAll(c => c.Source == ContactSource.Dynamics);
                _allContacts.AddRange(dynamicsResult.Contacts);
            }
        }
        catch (Exception ex)
        {
            problems.Add($"Dynamics 365: {ex.Message}");
        }

        try
        {
            var outlook = new OutlookContactsService(app);
            var outlookResult = await outlook.GetContactsAsync(allowInteractive);
            if (outlookResult.NeedsSignIn)
            {
                needsSignIn = true;
            }
            else
            {
                _allContacts.RemoveAll(c => c.Source == ContactSource.Outlook);
                _allContacts.AddRange(outlookResult.Contacts);
            }
        }
        catch (Exception ex)
        {
            problems.Add($"Outlook: {ex.Message}");
        }

        // Only the interactive path updates the empty-list status. After the silent path,
        // LoadContactsAsync sets the status itself.
        ApplyFilter(updateEmptyStatus: allowInteractive);

        // A sign-in prompt outranks errors. Errors from both sources are joined into one line
        // separated by a vertical bar.
        if (needsSignIn)
        {
            ShowDynamicsPrompt("Microsoft 365 no esta conectado (Dynamics 365 / Outlook).");
        }
        else if (problems.Count > 0)
        {
            ShowDynamicsPrompt(string.Join("  |  ", problems));
        }
    }

    private async void BtnConnectDynamics_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while the attempt runs, so a second click can't start a parallel sign-in.
        btnConnectDynamics.IsEnabled = false;
        txtDynamicsPrompt.Text = "Conectando... revisa el navegador.";
        try
        {
            await TryLoadMicrosoftContactsAsync(allowInteractive: true);
        }
        finally
        {
            // Also after a failure (for example a malformed tenant ID), so sign-in can be retried.
            btnConnectDynamics.IsEnabled = true;
        }
    }

    #region Filtros por fuente

    private enum ContactFilterMode
    {
        VpbxOnly,
        DynamicsOnly,
        OutlookOnly,
        All
    }

    private void BtnFilterVpbx_Click(object sender, RoutedEventArgs e) => SetFilterMode(ContactFilterMode.VpbxOnly);
    private void BtnFilterDynamics_Click(object sender, RoutedEventArgs e) => SetFilterMode(ContactFilterMode.DynamicsOnly);
    private void BtnFilterOutlook_Click(object sender, RoutedEventArgs e) => SetFilterMode(ContactFilterMode.OutlookOnly);
    private void BtnFilterAll_Click(object sender, RoutedEventArgs e) => SetFilterMode(ContactFilterMode.All);

    private void SetFilterMode(ContactFilterMode mode)
    {
        _filterMode = mode;
        UpdateFilterButtonsVisual();
        ApplyFilter(updateEmptyStatus: true);
    }

    /// <summary>
    /// The brushes are rebuilt on every call. FindResource throws if TextSecondaryBrush can't be
    /// found from this window.
    /// </summary>
    private void UpdateFilterButtonsVisual()
    {
        // El boton activo lleva fondo teal y texto blanco; los otros, fondo
        // gris claro y texto secundario.
        var activeBrush = new SolidColorBrush(Color.FromRgb(0x0E, 0xA5, 0xA0));
        var inactiveBrush = new SolidColorBrush(Color.FromRgb(0xEE, 0xF0, 0xF5));
        var inactiveTextBrush = (Brush)FindResource("TextSecondaryBrush");

        SetPillState(btnFilterVpbx, _filterMode == ContactFilterMode.VpbxOnly, activeBrush, inactiveBrush, inactiveTextBrush);
        SetPillState(btnFilterDynamics, _filterMode == ContactFilterMode.DynamicsOnly, activeBrush, inactiveBrush, inactiveTextBrush);
        SetPillState(btnFilterOutlook, _filterMode == ContactFilterMode.OutlookOnly, activeBrush, inactiveBrush, inactiveTextBrush);
        SetPillState(btnFilterAll, _filterMode == ContactFilterMode.All, activeBrush, inactiveBrush, inactiveTextBrush);
    }

    /// <summary>
    /// An active button gets the active background with white text, and an inactive one gets the
    /// inactive background and text brushes.
    /// </summary>
    private static void SetPillState(Button button, bool active,
        Brush activeBg, Brush inactiveBg, Brush inactiveFg)
    {
        button.Background = active ? activeBg : inactiveBg;
        button.Foreground = active ? Brushes.White : inactiveFg;
    }

    #endregion

    #region Filtro y lista

    private void ApplyFilter(bool updateEmptyStatus = true)
    {
        // Trimmed, and a null Text counts as empty, which means no text filter.
        string query = txtSearch.Text?.Trim() ?? "";

        IEnumerable<Contact> filtered = _allContacts;

        // All, and any unlisted value, let every contact through.
        filtered = _filterMode switch
        {
            ContactFilterMode.VpbxOnly => filtered.Where(c => c.Source == ContactSource.Vpbx),
            ContactFilterMode.DynamicsOnly => filtered.Where(c => c.Source == ContactSource.Dynamics),
            ContactFilterMode.OutlookOnly => filtered.Where(c => c.Source == ContactSource.Outlook),
            _ => filtered
        };

        if (!string.IsNullOrEmpty(query))
        {
            // Case-insensitive substring match on either name or number. For example, "10" matches
            // number 1010 and the name "Room 10".
            filtered = filtered.Where(c =>
                (c.Name != null && c.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                || (c.Number != null && c.Number.Contains(query, StringComparison.OrdinalIgnoreCase)));
        }

        var rows = filtered
            .OrderBy(c => c.Name)
            .Select(ToRow)
            .ToList();

        lstContacts.ItemsSource = rows;

        // With updateEmptyStatus false, whatever status is currently shown is left as it is.
        if (!updateEmptyStatus) return;

        // The no-match message appears only when some contacts exist. If nothing is loaded at all,
        // the status is hidden here.
        if (rows.Count == 0 && _allContacts.Count > 0)
        {
            ShowStatus("No hay contactos que coincidan con este filtro o busqueda.");
        }
        else
        {
            HideStatus();
        }
    }

    /// <summary>
    /// Picks the icon and labels by source. A blank name falls back to the number, then to "Sin
    /// nombre". Without a number the row can't be called and its call button is drawn at 0.30
    /// opacity.
    /// </summary>
    private static ContactRow ToRow(Contact c)
    {
        bool hasNumber = !string.IsNullOrWhiteSpace(c.Number);

        // Icono segun el origen del contacto. El estado recoge telefono y
        // origen.
        var (iconFile, sourceLabel, sourceSubLabel) = c.Source switch
        {
            ContactSource.Dynamics => ("icono-sales.png", "Dynamics 365", "Contacto de Dynamics 365"),
            ContactSource.Outlook => ("icono-outlook.png", "Outlook", "Contacto de Outlook"),
            _ => ("icono-agenda.png", "Extension de centralita", "Extension de la centralita")
        };

        return new ContactRow
        {
            IconPath = $"pack://application:,,,/NorraTor;component/Images/{iconFile}",
            Name = !string.IsNullOrWhiteSpace(c.Name) ? c.Name : (c.Number ?? "Sin nombre"),
            SubLabel = hasNumber ? $"{c.Number} - {sourceLabel}" : $"Sin telefono - {sourceLabel}",
            SourceLabel = sourceSubLabel,
            DialNumber = c.Number,
            CanCall = hasNumber,
            CallOpacity = hasNumber ? 1.0 : 0.30
        };
    }

    private void BtnCall_Click(object sender, RoutedEventArgs e)
    {
        // Acts only when the clicked button's Tag holds a non-blank string. Any other click does
        // nothing.
        if (sender is Button btn && btn.Tag is string number && !string.IsNullOrWhiteSpace(number))
        {
            CallRequested?.Invoke(number);
            // Closes only after the event has been raised, so the handlers run while the window is
            // still open.
            Close();
        }
    }

    #endregion

    #region Estados en pantalla

    private void ShowStatus(string message)
    {
        txtStatus.Text = message ?? "";
        // A null or empty message hides the status text instead of showing an empty line.
        txtStatus.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void HideStatus()
    {
        txtStatus.Visibility = Visibility.Collapsed;
    }

    private void ShowDynamicsPrompt(string message)
    {
        txtDynamicsPrompt.Text = message;
        // Shows the bar that holds the message and the connect button.
        dynamicsConnectBar.Visibility = Visibility.Visible;
    }

    private void HideDynamicsPrompt()
    {
        dynamicsConnectBar.Visibility = Visibility.Collapsed;
    }

    #endregion
}

/// <summary>Fila presentada en la lista de contactos. Recoge el icono del origen.</summary>
public class ContactRow
{
    public string IconPath { get; set; }
    public string Name { get; set; }
    public string SubLabel { get; set; }
    public string SourceLabel { get; set; }
    /// <summary>
    /// Can be null or blank. ToRow sets CanCall to false in that case.
    /// </summary>
    public string DialNumber { get; set; }
    public bool CanCall { get; set; }
    /// <summary>
    /// ToRow always sets this value explicitly, so the 1.0 default applies only to rows built some
    /// other way.
    /// </summary>
    public double CallOpacity { get; set; } = 1.0;
}
