/*
 * Plays the SIP peer for tests over loopback UDP. A background task copies every datagram into an
 * inbox. Receive polls that inbox, takes a match out and records its sender as Peer, so Reply,
 * Request and Send go back to whoever spoke last, or over Tls once that is set. The Rtp socket
 * only supplies the audio port that Sdp advertises. Messages are built as text with CRLF line ends
 * and a Content-Length counted in UTF-8 bytes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace NorraTor.Core.Tests;

/// <summary>The other side of the line: a UDP socket on loopback that the test reads and answers as text.</summary>
public sealed class FarEnd : IDisposable
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly List<(string Text, IPEndPoint From)> _inbox = new();

    /// <summary>
    /// The receive loop runs until the socket is disposed; the inbox is locked because Receive and
    /// Has read it from the test's thread.
    /// </summary>
    public FarEnd() => _ = Task.Run(async () =>
    {
        try
        {
            while (true)
            {
                var r = await _udp.ReceiveAsync();
                lock (_inbox) _inbox.Add((Encoding.UTF8.GetString(r.Buffer), r.RemoteEndPoint));
            }
        }
        catch (ObjectDisposedException) { }
    });

    public UdpClient Rtp { get; } = new(new IPEndPoint(IPAddress.Loopback, 0));
    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
    public IPEndPoint Peer { get; set; } = null!;

    /// <summary>Takes the first message not yet taken that starts with <paramref name="start"/> (and holds <paramref name="contains"/>).</summary>
    public async Task<string> Receive(string start, string contains = "")
    {
        // 100 polls 50 ms apart give a match about 5 seconds to arrive before the
        // TimeoutException.
        for (var i = 0; i < 100; i++)
        {
            lock (_inbox)
            {
                var index = _inbox.FindIndex(m => m.Text.StartsWith(start) && m.Text.Contains(contains));
                if (index >= 0)
                {
                    var (text, from) = _inbox[index];
                    _inbox.RemoveAt(index);
                    // Later Send and Reply calls without Tls answer this sender.
                    Peer = from;
                    return text;
                }
            }
            await Task.Delay(50);
        }
        throw new TimeoutException($"No llegó {start} {contains}");
    }

    /// <summary>
    /// Unlike Receive, this only looks and removes nothing.
    /// </summary>
    public bool Has(string start) { lock (_inbox) return _inbox.Any(m => m.Text.StartsWith(start)); }

    /// <summary>When set, what the far end sends goes on this TLS connection instead of UDP.</summary>
    public Stream? Tls { get; set; }

    public void Send(string text)
    {
        if (Tls != null) Tls.Write(Encoding.UTF8.GetBytes(text));
        else _udp.Send(Encoding.UTF8.GetBytes(text), Peer);
    }

    /// <summary>
    /// Multiline anchors with a trailing \r fit CRLF lines: "CSeq: 2 INVITE\r\n" gives "2 INVITE".
    /// Only the first match counts, and a missing header gives an empty string.
    /// </summary>
    public static string Header(string message, string name) =>
        Regex.Match(message, $"^{name}: (.*?)\r$", RegexOptions.Multiline).Groups[1].Value;

    public static string Body(string message) => message[(message.IndexOf("\r\n\r\n") + 4)..];

    public string Contact => $"Contact: <sip:far@127.0.0.1:{Port}>\r\n";

    public string Sdp(string direction = "sendrecv", int telephoneEvent = 101) =>
        $"v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\nm=audio {((IPEndPoint)Rtp.Client.LocalEndPoint!).Port} RTP/AVP 0 {telephoneEvent}\r\n" +
        $"a=rtpmap:{telephoneEvent} telephone-event/8000\r\na={direction}\r\n";

    public void Reply(string request, string status, string headers = "", string body = "")
    {
        var to = Header(request, "To");
        // A To without a tag gets ";tag=far", so the reply opens a dialogue whose remote tag is
        // "far".
        if (!to.Contains("tag=")) to += ";tag=far";
        // Via, From, Call-ID and CSeq are echoed from the request unchanged so the other side can
        // match the response to it.
        var copied = string.Concat(new[] { "Via", "From", "Call-ID", "CSeq" }.Select(h => $"{h}: {Header(request, h)}\r\n"));
        Send(Message($"SIP/2.0 {status}", copied + $"To: {to}\r\n" + headers, body));
    }

    /// <summary>A request from the far end; <paramref name="toTag"/> puts it inside a dialogue.</summary>
    public void Request(string method, string callId, int cseq, string headers = "", string body = "", string? toTag = null, string uri = "sip:101@127.0.0.1") =>
        Send(Message($"{method} {uri} SIP/2.0",
            $"Via: SIP/2.0/UDP 127.0.0.1:{Port};branch=z9hG4bK{callId}{cseq}\r\nFrom: \"Ana\" <sip:200@127.0.0.1>;tag=ft\r\n" +
            $"To: <sip:101@127.0.0.1>{(toTag != null ? ";tag=" + toTag : "")}\r\nCall-ID: {callId}\r\nCSeq: {cseq} {method}\r\n" + Contact +
            (body.Length > 0 ? "Content-Type: application/sdp\r\n" : "") + headers, body));

    private static string Message(string firstLine, string headers, string body) =>
        $"{firstLine}\r\n{headers}Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}";

    public void Dispose()
    {
        _udp.Dispose();
        Rtp.Dispose();
    }
}
