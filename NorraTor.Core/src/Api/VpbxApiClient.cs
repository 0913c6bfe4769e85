using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace NorraTor.Core.Api;

/// <summary>Extensión de la centralita, tal como la devuelve su API web.</summary>
public class VpbxExtension
{
    public string? ExtensionId { get; set; }
    public string? Name { get; set; }
    public string? DisplayName { get; set; }
    public string? Username { get; set; }
}

/// <summary>Registro de llamada (CDR) de la centralita.</summary>
public class CallRecord
{
    public string? Src { get; set; }
    public string? Dst { get; set; }
    public string? SrcName { get; set; }

    /// <summary>Segundos facturados; 0 o menos es una llamada no contestada.</summary>
    public int Billsec { get; set; }

    /// <summary>Momento de la llamada en milisegundos Unix.</summary>
    public long Created { get; set; }
}

/// <summary>
/// Cliente JSON de la API web de la centralita. La API key viaja en la cabecera X-Api-Key y cualquier
/// respuesta que no sea de éxito lanza HttpRequestException con el código de estado.
/// </summary>
public sealed class VpbxApiClient : IDisposable
{
    private const string BaseAddress = "https://api.norrator-vpbx.com/v1/";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;

    public VpbxApiClient(string apiKey)
    {
        _http = new HttpClient { BaseAddress = new Uri(BaseAddress) };
        _http.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
    }

    public Task<List<VpbxExtension>> GetExtensionsAsync() => GetAsync<VpbxExtension>("extensions");

    /// <summary>Las <paramref name="limit"/> llamadas más recientes en las que participa la extensión.</summary>
    public Task<List<CallRecord>> GetCallHistoryAsync(string extension, int limit) =>
        GetAsync<CallRecord>($"cdr?extension={Uri.EscapeDataString(extension)}&limit={limit}");

    private async Task<List<T>> GetAsync<T>(string path)
    {
        using var response = await _http.GetAsync(path);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<T>>(JsonOptions) ?? new List<T>();
    }

    public void Dispose() => _http.Dispose();
}
