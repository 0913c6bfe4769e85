// Cada entrada es una llamada que el usuario ha contestado.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace NorraTor.Core.Models;

public class AnsweredCallEntry
{
    /// <summary>
    /// Identificador único de la llamada SIP (Call-ID).
    /// </summary>
    public string? SipCallId { get; set; }

    /// <summary>
    /// Número o nombre del otro extremo de la llamada.
    /// </summary>
    public string? OtherParty { get; set; }

    /// <summary>
    /// Momento en el que el usuario contestó la llamada, con resolución de milisegundos.
    /// </summary>
    public long AnsweredAtUnixMs { get; set; }

    /// <summary>
    /// Nombre del equipo que recibió la llamada, para que Dynamics identifique la procedencia.
    /// </summary>
    public string? DeviceName { get; set; }
}

/// <summary>
/// Almacén JSON local con el historial de llamadas contestadas.
/// </summary>
public class AnsweredCallsStore
{
    private const int MaxEntries = 300;

    private readonly string _filePath;

    public AnsweredCallsStore(string appDataFolder)
    {
        Directory.CreateDirectory(appDataFolder);
        _filePath = Path.Combine(appDataFolder, "answered_calls.json");
    }

    public List<AnsweredCallEntry> Load()
    {
        try
        {
            if (!File.Exists(_filePath)) return new List<AnsweredCallEntry>();
            return JsonSerializer.Deserialize<List<AnsweredCallEntry>>(File.ReadAllText(_filePath)) ?? new List<AnsweredCallEntry>();
        }
        catch
        {
            return new List<AnsweredCallEntry>();
        }
    }

    public void Add(AnsweredCallEntry entry)
    {
        try
        {
            var all = Load();
            all.Add(entry);
            if (all.Count > MaxEntries)
            {
                all = all.OrderByDescending(e => e.AnsweredAtUnixMs).Take(MaxEntries).ToList();
            }
            var json = JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_filePath, json);
        }
        catch
        {
            // Si no se puede guardar, no interrumpimos el flujo de llamadas por un fallo de disco/permisos.
        }
    }
}
