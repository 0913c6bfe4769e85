// Stand-in for the SIPSorcery library (not served here): SIP messages, URIs, end points and name
// resolution, as plain text. Only the members NorraTor calls, plus what the stand-in itself needs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SIPSorcery
{
    public static class LogFactory
    {
        private static ILoggerFactory _factory = NullLoggerFactory.Instance;

        public static void Set(ILoggerFactory factory) => _factory = factory;

        public static ILogger CreateLogger<T>() => _factory.CreateLogger<T>();
    }
}

namespace SIPSorcery.SIP
{
    /// <summary>
    /// Methods that are not listed here, such as SUBSCRIBE, INFO or MESSAGE, are read as UNKNOWN by
    /// this stub's parser; SIPSorcery's enum names them.
    /// </summary>
    public enum SIPMethodsEnum { UNKNOWN, INVITE, ACK, BYE, CANCEL, REGISTER, OPTIONS, REFER, NOTIFY }

    /// <summary>
    /// Only these eight codes have names in this stub; SIPSorcery's enum covers the standard SIP
    /// response codes.
    /// </summary>
    public enum SIPResponseStatusCodesEnum
    {
        Trying = 100, Ringing = 180, Ok = 200, Accepted = 202, Unauthorised = 401,
        ProxyAuthenticationRequired = 407, BusyHere = 486, RequestTerminated = 487,
    }

    public class SIPEndPoint
    {
        public SIPEndPoint(IPEndPoint endPoint) => EndPoint = endPoint;

        public IPEndPoint EndPoint { get; }

        /// <summary>The host name this end point was resolved from, if any; a TLS server's certificate is checked against it.</summary>
        internal string? ServerName { get; init; }

        /// <summary>Takes "ip" or "ip:port" (5060 when no port is given); a host name gives null.</summary>
        public static SIPEndPoint? TryParse(string text) =>
            IPEndPoint.TryParse(text.Trim(), out var ep) ? new SIPEndPoint(new IPEndPoint(ep.Address, ep.Port == 0 ? 5060 : ep.Port)) : null;

        public override string ToString() => EndPoint.ToString();
    }

    public class SIPURI
    {
        public SIPURI(string? user, string host, string? paramsAndHeaders)
        {
            User = user;
            Host = host;
            Parameters = paramsAndHeaders;
        }

        public string? User { get; }
        /// <summary>Host, with the port when the URI gives one.</summary>
        public string Host { get; }
        public string? Parameters { get; }

        /// <summary>
        /// URI parameters and headers both end up in Parameters here as one unparsed string;
        /// SIPSorcery's SIPURI keeps them apart in Parameters and Headers.
        /// </summary>
        public static SIPURI ParseSIPURI(string text)
        {
            var colon = text.IndexOf(':');
            if (colon < 0 || !text[..colon].Trim().StartsWith("sip", StringComparison.OrdinalIgnoreCase))
                throw new FormatException($"URI SIP no válida: {text}");
            var rest = text[(colon + 1)..].Trim();
            var at = rest.IndexOf('@');
            var user = at >= 0 ? rest[..at] : null;
            var hostPart = at >= 0 ? rest[(at + 1)..] : rest;
            var end = hostPart.IndexOfAny(new[] { ';', '?' });
            var host = end >= 0 ? hostPart[..end] : hostPart;
            if (host.Length == 0 || host.Contains(' ') || user?.Length == 0) throw new FormatException($"URI SIP no válida: {text}");
            return new SIPURI(user, host, end >= 0 ? hostPart[(end + 1)..] : null);
        }

        public static SIPURI ParseSIPURIRelaxed(string text) =>
            ParseSIPURI(text.Trim().StartsWith("sip", StringComparison.OrdinalIgnoreCase) && text.Contains(':') ? text : "sip:" + text.Trim());

        public static bool TryParse(string text, out SIPURI? uri)
        {
            try
            {
                uri = ParseSIPURIRelaxed(text);
                return true;
            }
            catch (FormatException)
            {
                uri = null;
                return false;
            }
        }

        /// <summary>
        /// The scheme is always written as sip, so a parsed sips URI comes back as sip in this
        /// stub; SIPSorcery keeps the URI's scheme.
        /// </summary>
        public override string ToString() => "sip:" + (User != null ? User + "@" : "") + Host + (Parameters != null ? ";" + Parameters : "");
    }

    public static class SIPDns
    {
        /// <summary>Resolves the URI's host (a name or an IP literal) and port (5060 by default).</summary>
        public static async Task<SIPEndPoint?> ResolveAsync(SIPURI uri, bool preferIPv6, CancellationToken ct)
        {
            // This stub looks up only the host's address records; SIPSorcery's resolver also uses
            // SRV records for a host name given without a port.
            var (host, port) = SplitHostPort(uri.Host);
            if (IPAddress.TryParse(host, out var ip)) return new SIPEndPoint(new IPEndPoint(ip, port));
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(host, ct);
                var chosen = addresses.FirstOrDefault(a => a.AddressFamily == (preferIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork)) ?? addresses.FirstOrDefault();
                return chosen == null ? null : new SIPEndPoint(new IPEndPoint(chosen, port)) { ServerName = host };
            }
            catch (SocketException)
            {
                return null;
            }
        }

        internal static (string Host, int Port) SplitHostPort(string hostPort)
        {
            var colon = hostPort.LastIndexOf(':');
            return colon > 0 && int.TryParse(hostPort[(colon + 1)..], out var port) ? (hostPort[..colon], port) : (hostPort, 5060);
        }
    }

    /// <summary>A name-addr header such as <c>"Ana" &lt;sip:101@pbx&gt;;tag=abc</c>.</summary>
    public abstract class SIPNameAddrHeader
    {
        protected SIPNameAddrHeader(string? name, SIPURI? uri, string? tag)
        {
            Name = name;
            URI = uri;
            Tag = tag;
        }

        protected string? Name { get; }
        protected SIPURI? URI { get; }
        protected string? Tag { get; }

        internal static (string? Name, SIPURI? Uri, string? Tag) Parse(string value)
        {
            string? name = null;
            string uriText, after;
            var lt = value.IndexOf('<');
            if (lt >= 0)
            {
                var gt = value.IndexOf('>', lt);
                name = value[..lt].Trim().Trim('"');
                uriText = value[(lt + 1)..gt];
                after = value[(gt + 1)..];
            }
            else
            {
                var semi = value.IndexOf(';');
                uriText = semi >= 0 ? value[..semi] : value;
                after = semi >= 0 ? value[semi..] : "";
            }
            var tag = after.Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("tag=", StringComparison.OrdinalIgnoreCase))?[4..];
            SIPURI.TryParse(uriText, out var uri);
            return (string.IsNullOrEmpty(name) ? null : name, uri, tag);
        }

        public override string ToString() =>
            (Name != null ? $"\"{Name}\" " : "") + $"<{URI}>" + (Tag != null ? ";tag=" + Tag : "");
    }

    public class SIPFromHeader : SIPNameAddrHeader
    {
        public SIPFromHeader(string? fromName, SIPURI? fromURI, string? fromTag) : base(fromName, fromURI, fromTag) { }

        public string? FromName => Name;
        public SIPURI? FromURI => URI;
        public string? FromTag => Tag;
    }

    public class SIPToHeader : SIPNameAddrHeader
    {
        public SIPToHeader(string? toName, SIPURI? toURI, string? toTag) : base(toName, toURI, toTag) { }

        public string? ToTag => Tag;
    }

    /// <summary>The header lines of a message, in order, looked up by name without regard to case.</summary>
    public class SIPHeader
    {
        private readonly List<KeyValuePair<string, string>> _lines = new();

        public string? this[string name]
        {
            get => _lines.FirstOrDefault(l => l.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
            set
            {
                _lines.RemoveAll(l => l.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (value != null) _lines.Add(new(name, value));
            }
        }

        internal void Add(string name, string value) => _lines.Add(new(name, value));

        internal IEnumerable<KeyValuePair<string, string>> Lines => _lines;

        public SIPFromHeader? From => this["From"] is { } v ? FromParts(v) : null;
        public SIPToHeader? To => this["To"] is { } v ? ToParts(v) : null;
        public string CallId => this["Call-ID"] ?? "";
        public int CSeq => int.TryParse(this["CSeq"]?.Split(' ')[0], out var n) ? n : 0;

        private static SIPFromHeader FromParts(string v)
        {
            var (name, uri, tag) = SIPNameAddrHeader.Parse(v);
            return new SIPFromHeader(name, uri, tag);
        }

        private static SIPToHeader ToParts(string v)
        {
            var (name, uri, tag) = SIPNameAddrHeader.Parse(v);
            return new SIPToHeader(name, uri, tag);
        }
    }

    public abstract class SIPMessage
    {
        public SIPHeader Header { get; } = new();
        public string? Body { get; set; }
        /// <summary>Where a received message came from, or where a response goes.</summary>
        public SIPEndPoint? RemoteSIPEndPoint { get; set; }

        protected abstract string FirstLine { get; }

        public override string ToString()
        {
            var body = Body ?? "";
            var text = FirstLine + "\r\n" + string.Concat(Header.Lines.Where(l => !l.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)).Select(l => $"{l.Key}: {l.Value}\r\n"));
            return text + $"Content-Length: {System.Text.Encoding.UTF8.GetByteCount(body)}\r\n\r\n" + body;
        }

        internal static SIPMessage? Parse(string text, SIPEndPoint remote)
        {
            var split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (split < 0) return null;
            var lines = text[..split].Split("\r\n");
            var first = lines[0].Split(' ', 3);
            if (first.Length < 3) return null;
            SIPMessage message;
            if (first[0].StartsWith("SIP/", StringComparison.Ordinal))
                message = new SIPResponse(int.Parse(first[1]), first[2]);
            else
                message = new SIPRequest(Enum.TryParse<SIPMethodsEnum>(first[0], out var m) ? m : SIPMethodsEnum.UNKNOWN, SIPURI.ParseSIPURI(first[1]));
            foreach (var line in lines.Skip(1))
            {
                var colon = line.IndexOf(':');
                if (colon > 0) message.Header.Add(line[..colon].Trim(), line[(colon + 1)..].Trim());
            }
            message.Body = text[(split + 4)..];
            message.RemoteSIPEndPoint = remote;
            return message;
        }
    }

    public class SIPRequest : SIPMessage
    {
        public SIPRequest(SIPMethodsEnum method, SIPURI uri)
        {
            Method = method;
            URI = uri;
        }

        public SIPMethodsEnum Method { get; }
        public SIPURI URI { get; }

        protected override string FirstLine => $"{Method} {URI} SIP/2.0";
    }

    public class SIPResponse : SIPMessage
    {
        public SIPResponse(int statusCode, string reasonPhrase)
        {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
        }

        public int StatusCode { get; }
        public string ReasonPhrase { get; }

        protected override string FirstLine => $"SIP/2.0 {StatusCode} {ReasonPhrase}";

        public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reasonPhrase)
        {
            var response = new SIPResponse((int)status, reasonPhrase ?? status switch
            {
                SIPResponseStatusCodesEnum.Ok => "OK",
                SIPResponseStatusCodesEnum.BusyHere => "Busy Here",
                SIPResponseStatusCodesEnum.RequestTerminated => "Request Terminated",
                _ => status.ToString(),
            });
            foreach (var name in new[] { "Via", "From", "To", "Call-ID", "CSeq" })
                foreach (var line in request.Header.Lines.Where(l => l.Key.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    response.Header.Add(name, line.Value);
            response.RemoteSIPEndPoint = request.RemoteSIPEndPoint;
            return response;
        }
    }
}
