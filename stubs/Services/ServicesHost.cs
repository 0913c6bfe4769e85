// Stand-in for the outside web services NorraTor calls, answered from the JSON data file beside it:
// the switchboard's web API, the Dynamics 365 Web API contacts, Microsoft Graph's /me/contacts, and a
// plain stand-in for the Microsoft sign-in service (authorization code with PKCE, refresh tokens). It listens on 127.0.0.1 for plain HTTP and, as an HTTPS proxy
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

/// <summary>
/// A bare host with no tenant segment gives an empty tenant here.
/// </summary>
public sealed class ServicesHost : IDisposable
{
    private const string CaSubject = "CN=NorraTor services stand-in CA";

    private readonly TcpListener _listener;
    private readonly JsonObject _data;
    private readonly X509Certificate2 _ca = TrustedCa();
    private readonly ConcurrentDictionary<string, X509Certificate2> _certificates = new();
    /// <summary>Issued authorization codes, refresh tokens and access tokens, each with its client and scopes.</summary>
    private readonly ConcurrentDictionary<string, (string ClientId, string Scope, string? Challenge)> _codes = new();
    private readonly ConcurrentDictionary<string, string> _refreshTokens = new();
    private readonly ConcurrentDictionary<string, string> _accessTokens = new();
    private readonly string _userId = Guid.NewGuid().ToString();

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
                var payload = Encoding.UTF8.GetBytes(status == HttpStatusCode.Redirect ? "" : json);
                var location = status == HttpStatusCode.Redirect ? $"Location: {json}\r\n" : "";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {(int)status} {status}\r\n{location}Content-Type: {(json.StartsWith('<') ? "text/html" : "application/json")}; charset=utf-8\r\nContent-Length: {payload.Length}\r\n\r\n"));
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

    private static Dictionary<string, string> Query(Uri url) => Form(url.Query.TrimStart('?'));

    private static Dictionary<string, string> Form(string text) =>
        text.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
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
            case "/api/data/v9.2/contacts":
                if (!_data["dynamicsOrgs"]!.AsArray().Any(o => (string?)o == url.Host)) break;
                return Page(url, headers, $"https://{url.Host}/user_impersonation", "dynamicsContacts");
            case "/v1.0/me/contacts" when url.Host == "graph.microsoft.com":
                return Page(url, headers, "Contacts.Read", "outlookContacts");
        }
        if (url.Host != "login.microsoftonline.com") return NotFound;
        // Any tenant segment is accepted and copied into the authority and the tokens; the real
        // sign-in service rejects tenants it does not know.
        var tenant = url.AbsolutePath.Split('/')[1];
        var authority = $"https://login.microsoftonline.com/{tenant}";
        switch (url.AbsolutePath[(tenant.Length + 1)..])
        {
            case "/discovery/instance":
                return (HttpStatusCode.OK, new JsonObject
                {
                    ["tenant_discovery_endpoint"] = $"{authority}/v2.0/.well-known/openid-configuration",
                    ["api-version"] = "1.1",
                    ["metadata"] = new JsonArray(new JsonObject
                    {
                        ["preferred_network"] = "login.microsoftonline.com",
                        ["preferred_cache"] = "login.windows.net",
                        ["aliases"] = new JsonArray("login.microsoftonline.com", "login.windows.net", "login.microsoft.com", "sts.windows.net"),
                    }),
                }.ToJsonString());
            case "/v2.0/.well-known/openid-configuration":
                return (HttpStatusCode.OK, new JsonObject
                {
                    ["authorization_endpoint"] = $"{authority}/oauth2/v2.0/authorize",
                    ["token_endpoint"] = $"{authority}/oauth2/v2.0/token",
                    ["issuer"] = $"{authority}/v2.0",
                }.ToJsonString());
            case "/oauth2/v2.0/authorize":
                // The user always consents: the browser is sent back to the app with a one-use code, in a form
                // that posts itself for response_mode=form_post, else in the query of a redirect.
                var code = NewToken();
                // The stub checks neither client_id nor redirect_uri against a registered app,
                // while the real service refuses redirect URIs not registered for the client.
                // response_mode=fragment is not handled either: it gets the query redirect below
                // instead of a fragment.
                _codes[code] = (query["client_id"], query["scope"], query.GetValueOrDefault("code_challenge"));
                var state = query.GetValueOrDefault("state", "");
                if (query.GetValueOrDefault("response_mode") == "form_post")
                    return (HttpStatusCode.OK, "<!DOCTYPE html><html><body onload=\"document.forms[0].submit()\">" +
                        $"<form method=\"post\" action=\"{WebUtility.HtmlEncode(query["redirect_uri"])}\"><input type=\"hidden\" name=\"code\" value=\"{code}\">" +
                        $"<input type=\"hidden\" name=\"state\" value=\"{WebUtility.HtmlEncode(state)}\"><noscript><button>Continuar</button></noscript></form></body></html>");
                return (HttpStatusCode.Redirect, $"{query["redirect_uri"]}?code={code}&state={Uri.EscapeDataString(state)}");
            case "/oauth2/v2.0/token" when method == "POST":
                return Token(Form(body), tenant);
        }
        return NotFound;
    }

    private static (HttpStatusCode, string) NotFound => (HttpStatusCode.NotFound, "{\"error\":\"not found\"}");

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    private static string Base64Url(string text) => Base64Url(Encoding.UTF8.GetBytes(text));

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Redeems an authorization code (checking PKCE) or a refresh token for new tokens.</summary>
    private (HttpStatusCode, string) Token(Dictionary<string, string> form, string tenant)
    {
        var clientId = form.GetValueOrDefault("client_id", "");
        string scope;
        if (form.GetValueOrDefault("grant_type") == "authorization_code" && _codes.TryRemove(form.GetValueOrDefault("code", ""), out var granted)
            && granted.ClientId == clientId
            && (granted.Challenge == null || granted.Challenge == Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form.GetValueOrDefault("code_verifier", ""))))))
            scope = granted.Scope;
        else if (form.GetValueOrDefault("grant_type") == "refresh_token" && _refreshTokens.TryGetValue(form.GetValueOrDefault("refresh_token", ""), out var owner) && owner == clientId)
            scope = form.GetValueOrDefault("scope", "");
        else
            return (HttpStatusCode.BadRequest, "{\"error\":\"invalid_grant\"}");

        var user = _data["user"]!;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new JsonObject
        {
            ["aud"] = clientId, ["iss"] = $"https://login.microsoftonline.com/{tenant}/v2.0", ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600,
            ["name"] = (string?)user["name"], ["preferred_username"] = (string?)user["username"], ["oid"] = _userId, ["sub"] = _userId, ["tid"] = tenant, ["ver"] = "2.0",
        };
        var accessToken = NewToken();
        var refreshToken = NewToken();
        // Access tokens here are opaque random hex that never expire despite expires_in, whereas
        // the real service issues JWT access tokens that lapse.
        _accessTokens[accessToken] = scope;
        _refreshTokens[refreshToken] = clientId;
        return (HttpStatusCode.OK, new JsonObject
        {
            ["token_type"] = "Bearer",
            ["scope"] = string.Join(' ', scope.Split(' ').Where(s => s is not ("openid" or "profile" or "offline_access"))),
            ["expires_in"] = 3600,
            ["ext_expires_in"] = 3600,
            ["access_token"] = accessToken,
            ["refresh_token"] = refreshToken,
            ["id_token"] = $"{Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}")}.{Base64Url(claims.ToJsonString())}.",
            ["client_info"] = Base64Url(new JsonObject { ["uid"] = _userId, ["utid"] = tenant }.ToJsonString()),
        }.ToJsonString());
    }

    /// <summary>One OData page of a contact list for a Bearer token granted the scope; @odata.nextLink leads to the next.</summary>
    private (HttpStatusCode, string) Page(Uri url, Dictionary<string, string> headers, string scope, string list)
    {
        var token = headers.GetValueOrDefault("Authorization", "");
        if (!token.StartsWith("Bearer ") || !_accessTokens.TryGetValue(token[7..], out var granted) || !granted.Split(' ').Contains(scope))
            return (HttpStatusCode.Unauthorized, "{\"error\":\"invalid token\"}");
        var query = Query(url);
        // $skiptoken is a plain offset into the list. Other query options such as $select, $filter
        // and $orderby are ignored, though the real APIs apply them. They are still copied into
        // nextLink.
        var skip = int.Parse(query.GetValueOrDefault("$skiptoken", "0"));
        var size = Math.Min((int)_data["pageSize"]!, int.Parse(query.GetValueOrDefault("$top", "5000")));
        var all = _data[list]!.AsArray();
        var page = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(size).Select(c => c?.DeepClone()).ToArray()) };
        if (skip + size < all.Count)
        {
            query["$skiptoken"] = (skip + size).ToString();
            page["@odata.nextLink"] = $"https://{url.Host}{url.AbsolutePath}?" + string.Join('&', query.Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value)}"));
        }
        return (HttpStatusCode.OK, page.ToJsonString());
    }

    public void Dispose() => _listener.Stop();
}
