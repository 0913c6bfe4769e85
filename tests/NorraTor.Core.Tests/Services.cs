using System.Net;
using NorraTor.Services;

namespace NorraTor.Core.Tests;

/// <summary>The web services' stand-in, started once in-process; every HttpClient reaches it as its proxy.</summary>
public static class Services
{
    private static readonly Lazy<ServicesHost> Host = new(() =>
    {
        var host = new ServicesHost(Path.Combine(AppContext.BaseDirectory, "services.json"));
        HttpClient.DefaultProxy = new WebProxy(host.ProxyUri);
        return host;
    });

    public static void Start() => _ = Host.Value;
}
