// Stand-in for the outside web services NorraTor calls: the switchboard's web API, answered from the
// JSON data file beside it. It listens on 127.0.0.1 for plain HTTP and, as an HTTPS proxy
// (HTTPS_PROXY or HttpClient.DefaultProxy pointed at it), for CONNECT tunnels, which it ends with a
// certificate for the asked host signed by its own CA, trusted for the current user.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorraTor.Services;

public sealed class ServicesHost : IDisposable
{
    private const string CaSubject = "CN=NorraTor services stand-in CA";

    private readonly TcpListener _listener;
    private readonly JsonObject _data;
    private readonly X509Certificate2 _ca = TrustedCa();
    private readonly ConcurrentDictionary<string, X509Certificate2> _certificates = new();

    public ServicesHost(string dataFile, int port = 0)
    {
        _data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptLoop();
    }

    public Uri ProxyUri => new($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}");

    /// <summary>The CA that signs the tunnels' certificates, made once and kept in the current user's root store.</summary>
    private static X509Certificate2 TrustedCa()
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        var existing = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, CaSubject, false)
            .FirstOrDefault(c => c.HasPrivateKey && c.NotAfter > DateTime.Now.AddDays(1));
        if (existing != null) return existing;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(CaSubject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
        var ca = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
        store.Add(ca);
        return ca;
    }

    private X509Certificate2 CertificateFor(string host) => _certificates.GetOrAdd(host, h =>
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={h}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(h);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var signed = request.Create(_ca, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30), RandomNumberGenerator.GetBytes(8));
        return signed.CopyWithPrivateKey(key);
    });

    private async Task AcceptLoop()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (client) await Serve(client.GetStream(), null);
                });
            }
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    /// <summary>Answers HTTP/1.1 requests on one connection until it closes; a CONNECT turns it into a TLS tunnel.</summary>
    private async Task Serve(Stream stream, string? tunnelHost)
    {
        try
        {
            while (await ReadHead(stream) is { } head)
            {
                var lines = head.Split("\r\n");
                var parts = lines[0].Split(' ');
                var headers = lines.Skip(1).Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
                    .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
                var body = new byte[int.Parse(headers.GetValueOrDefault("Content-Length", "0"))];
                await stream.ReadExactlyAsync(body);
                if (parts[0] == "CONNECT")
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
                    var host = parts[1].Split(':')[0];
                    using var tls = new SslStream(stream);
                    await tls.AuthenticateAsServerAsync(CertificateFor(host));
                    await Serve(tls, host);
                    return;
                }
                var url = parts[1].StartsWith("http") ? new Uri(parts[1]) : new Uri($"https://{tunnelHost ?? headers.GetValueOrDefault("Host")}{parts[1]}");
                var (status, json) = Handle(parts[0], url, headers, Encoding.UTF8.GetString(body));
                var payload = Encoding.UTF8.GetBytes(json);
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {(int)status} {status}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {payload.Length}\r\n\r\n"));
                await stream.WriteAsync(payload);
            }
        }
        catch (IOException) { }
    }

    private static async Task<string?> ReadHead(Stream stream)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (await stream.ReadAsync(one) == 1)
        {
            head.Add(one[0]);
            if (head.Count >= 4 && head[^1] == '\n' && head[^2] == '\r' && head[^3] == '\n' && head[^4] == '\r')
                return Encoding.ASCII.GetString(head.ToArray(), 0, head.Count - 4);
        }
        return null;
    }

    private static Dictionary<string, string> Query(Uri url) =>
        url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
            .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");

    private (HttpStatusCode, string) Handle(string method, Uri url, Dictionary<string, string> headers, string body)
    {
        var query = Query(url);
        switch (url.AbsolutePath)
        {
            case "/v1/extensions" or "/v1/cdr" when headers.GetValueOrDefault("X-Api-Key") != (string?)_data["apiKey"]:
                return (HttpStatusCode.Unauthorized, "{\"error\":\"invalid api key\"}");
            case "/v1/extensions":
                return (HttpStatusCode.OK, _data["extensions"]!.ToJsonString());
            case "/v1/cdr":
                var extension = query.GetValueOrDefault("extension");
                var records = _data["callRecords"]!.AsArray()
                    .Where(r => (string?)r!["src"] == extension || (string?)r!["dst"] == extension)
                    .OrderByDescending(r => (long)r!["created"]!)
                    .Take(int.Parse(query.GetValueOrDefault("limit", "50")));
                return (HttpStatusCode.OK, new JsonArray(records.Select(r => r!.DeepClone()).ToArray()).ToJsonString());
            default:
                return (HttpStatusCode.NotFound, "{\"error\":\"not found\"}");
        }
    }

    public void Dispose() => _listener.Stop();
}
