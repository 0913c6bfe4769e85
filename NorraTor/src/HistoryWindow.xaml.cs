using System.IO;
using System.Windows;
using System.Windows.Controls;
using NorraTor.Core.Api;
using NorraTor.Core.Models;

namespace NorraTor;

/// <summary>
/// Ventana del historial de llamadas de la extension. Carga los ultimos
/// registros del CDR y permite repetir la llamada a un contacto pulsando en
/// su numero.
/// </summary>
public partial class HistoryWindow : Window
{
    private readonly AccountSettings _settings;
    /// <summary>
    /// Local record of which device answered each call, kept under the user's roaming AppData
    /// folder.
    /// </summary>
    private readonly AnsweredCallsStore _answeredCallsStore = new AnsweredCallsStore(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorraTor"));

    public event Action<string>? CallRequested;

    public HistoryWindow(AccountSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        Loaded += async (_, _) => await LoadHistoryAsync();
    }

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadHistoryAsync();
    }

    private async Task LoadHistoryAsync()
    {
        if (string.IsNullOrWhiteSpace(_settings.ApiKey))
        {
            lstHistory.ItemsSource = null;
            ShowStatus("Configura una API Key de VPBX en Ajustes para ver el historial de llamadas.");
            return;
        }

        lstHistory.ItemsSource = null;
        ShowStatus("Cargando...");

        try
        {
            using var client = new VpbxApiClient(_settings.ApiKey);
            // Only the 50 most recent records for this user's extension are requested.
            var records = await client.GetCallHistoryAsync(_settings.Username, 50);
            var localAnswered = _answeredCallsStore.Load();
            // The answered-calls store is read once per load and shared by all rows.
            var items = records.Select(r => ToHistoryItem(r, _settings.Username, localAnswered)).ToList();
            lstHistory.ItemsSource = items;
            // Null hides the status once rows are shown.
            ShowStatus(items.Count == 0 ? "No hay llamadas registradas." : null);
        }
        catch (Exception ex)
        {
            lstHistory.ItemsSource = null;
            ShowStatus($"No se pudo cargar el historial ({ex.Message}).");
        }
    }

    private static CallHistoryItem ToHistoryItem(
        CallRecord record,
        string myExtension,
        List<AnsweredCallEntry> localAnswered)
    {
        // A call counts as outbound only when its source equals this extension, ignoring case;
        // everything else is treated as incoming.
        bool isOutbound = string.Equals(record.Src, myExtension, StringComparison.OrdinalIgnoreCase);
        // Billed seconds of zero or less mean no answer, in either direction.
        bool wasMissed = record.Billsec <= 0;

        // Parte de la llamada: si he sido yo quien ha llamado, se muestra el
        // destino; si me han llamado, se muestra el origen (con su nombre de
        // extension si viene informado).
        string partyNumber = isOutbound ? record.Dst : record.Src;
        // The caller name is used only when it differs from the number, so a name that just
        // repeats the number is not shown.
        string partyName = !isOutbound && !string.IsNullOrWhiteSpace(record.SrcName) && record.SrcName != record.Src
            ? record.SrcName : null;

        var localTime = DateTimeOffset.FromUnixTimeMilliseconds(record.Created).LocalDateTime;
        // Negative billed seconds are clamped to zero before formatting.
        var duration = TimeSpan.FromSeconds(Math.Max(0, record.Billsec));
        // Hours are shown only from one hour up, e.g. 75 s gives "01:15" and 3725 s gives
        // "01:02:05".
        string durationText = duration.TotalHours >= 1
            ? duration.ToString(@"hh\:mm\:ss")
            : duration.ToString(@"mm\:ss");

        string? deviceName = null;
        if (!isOutbound && !wasMissed)
        {
            // A local answer matches by caller number and a timestamp within 60 s of the record's
            // creation, e.g. created 1000000 matches answers from 940000 to 1060000; the first
            // match wins.
            deviceName = localAnswered
                .FirstOrDefault(a => string.Equals(a.OtherParty, record.Src, StringComparison.OrdinalIgnoreCase)
                                     && Math.Abs(a.AnsweredAtUnixMs - record.Created) <= 60_000)
                ?.DeviceName;
        }

        string subLabel;
        if (wasMissed)
        {
            subLabel = $"{localTime:dd/MM HH:mm} - No contestada";
        }
        else if (!string.IsNullOrWhiteSpace(deviceName))
        {
            subLabel = $"{localTime:dd/MM HH:mm} - {durationText} - {deviceName}";
        }
        else
        {
            subLabel = $"{localTime:dd/MM HH:mm} - {durationText}";
        }

        return new CallHistoryItem
        {
            Icon = wasMissed ? "!" : (isOutbound ? "↗" : "↙"),
            IconBackground = wasMissed ? "#F1483D" : (isOutbound ? "#0EA5A0" : "#3A56C4"),
            PartyLabel = partyName ?? (string.IsNullOrWhiteSpace(partyNumber) ? "Desconocido" : partyNumber),
            SubLabel = subLabel,
            DialNumber = partyNumber
        };
    }

    private void BtnRedial_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string number && !string.IsNullOrWhiteSpace(number))
        {
            CallRequested?.Invoke(number);
            Close();
        }
    }

    private void ShowStatus(string message)
    {
        txtStatus.Text = message ?? "";
        txtStatus.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// <summary>Una fila del historial tal como se presenta en pantalla.</summary>
public class CallHistoryItem
{
    /// <summary>Texto a mostrar dentro de la burbuja del icono (en vez de una imagen).</summary>
    public string Icon { get; set; }
    /// <summary>Color de fondo de la burbuja del icono (codigo hex, p.ej. "#F1483D").</summary>
    public string IconBackground { get; set; }
    public string PartyLabel { get; set; }
    public string SubLabel { get; set; }
    public string DialNumber { get; set; }
}
