// Stand-in for the SIPSorcery library (not served here): the SIP transport, its UDP, TCP and
// client-side TLS channels, and the matching of responses to the requests that were sent. No retransmission.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace SIPSorcery.SIP
{
    public abstract class SIPChannel
    {
        internal SIPTransport? Transport { get; set; }
        internal abstract IPEndPoint ListeningEndPoint { get; }
        internal abstract string Protocol { get; }
        /// <summary>Sends to the destination; a TLS server there must hold a certificate for <paramref name="serverName"/>.</summary>
        internal abstract Task SendAsync(IPEndPoint destination, byte[] data, string serverName);
        internal abstract void Close();

        protected void Deliver(IPEndPoint remote, string text) => Transport?.Receive(remote, text);
    }

    public class SIPUDPChannel : SIPChannel
    {
        private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private bool _closed;

        /// <summary>
        /// useDualMode is ignored and the socket is IPv4 only in this stub; in SIPSorcery it makes
        /// the channel open an IPv6 socket that also takes IPv4.
        /// </summary>
        public SIPUDPChannel(IPEndPoint endPoint, bool useDualMode)
        {
            _socket.Bind(endPoint);
            _ = ReceiveLoop();
        }

        internal override IPEndPoint ListeningEndPoint => (IPEndPoint)_socket.LocalEndPoint!;
        internal override string Protocol => "UDP";

        private async Task ReceiveLoop()
        {
            var buffer = new byte[65535];
            while (!_closed)
            {
                try
                {
                    var result = await _socket.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0));
                    Deliver((IPEndPoint)result.RemoteEndPoint, Encoding.UTF8.GetString(buffer, 0, result.ReceivedBytes));
                }
                catch (Exception) when (_closed)
                {
                    // The socket was closed by Shutdown.
                }
                catch (SocketException)
                {
                    // A datagram that could not be read; the next one may be.
                }
            }
        }

        internal override async Task SendAsync(IPEndPoint destination, byte[] data, string serverName) => await _socket.SendToAsync(data, destination);

        internal override void Close()
        {
            _closed = true;
            _socket.Close();
        }
    }

    public class SIPTCPChannel : SIPChannel
    {
        private readonly TcpListener _listener;
        private readonly ConcurrentDictionary<string, Stream> _connections = new();

        /// <summary>
        /// useDualMode is ignored here too, and the listener takes only the given address family,
        /// unlike SIPSorcery's TCP channel.
        /// </summary>
        public SIPTCPChannel(IPEndPoint endPoint, bool useDualMode)
        {
            _listener = new TcpListener(endPoint);
            _listener.Start();
            _ = AcceptLoop();
        }

        internal override IPEndPoint ListeningEndPoint => (IPEndPoint)_listener.LocalEndpoint;
        internal override string Protocol => "TCP";

        private async Task AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    _ = ReadLoop(client, null);
                }
            }
            catch (Exception)
            {
                // The listener was stopped by Shutdown.
            }
        }

        /// <summary>The stream of a connection: the socket's own here; <paramref name="serverName"/> is null for one made to this channel.</summary>
        protected virtual Task<Stream> OpenAsync(TcpClient client, string? serverName) => Task.FromResult<Stream>(client.GetStream());

        /// <summary>Reads messages off one connection, each framed by its Content-Length; an accepted one is opened here first.</summary>
        private async Task ReadLoop(TcpClient client, Stream? stream)
        {
            var remote = (IPEndPoint)client.Client.RemoteEndPoint!;
            var pending = new List<byte>();
            var buffer = new byte[8192];
            try
            {
                stream ??= await OpenAsync(client, null);
                _connections[remote.ToString()] = stream;
                int read;
                while ((read = await stream.ReadAsync(buffer)) > 0)
                {
                    pending.AddRange(buffer.Take(read));
                    while (true)
                    {
                        var text = Encoding.UTF8.GetString(pending.ToArray());
                        var headEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                        if (headEnd < 0) break;
                        var lengthLine = text[..headEnd].Split("\r\n").FirstOrDefault(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase));
                        var total = Encoding.UTF8.GetByteCount(text[..(headEnd + 4)]) + (lengthLine != null ? int.Parse(lengthLine[15..].Trim()) : 0);
                        if (pending.Count < total) break;
                        Deliver(remote, Encoding.UTF8.GetString(pending.Take(total).ToArray()));
                        pending.RemoveRange(0, total);
                    }
                }
            }
            catch (Exception)
            {
                // The connection was closed, or could not be opened.
                client.Dispose();
            }
            _connections.TryRemove(remote.ToString(), out _);
        }

        internal override async Task SendAsync(IPEndPoint destination, byte[] data, string serverName)
        {
            if (!_connections.TryGetValue(destination.ToString(), out var stream))
            {
                var client = new TcpClient(AddressFamily.InterNetwork);
                try
                {
                    await client.ConnectAsync(destination);
                    stream = await OpenAsync(client, serverName);
                }
                catch (Exception)
                {
                    client.Dispose();
                    throw;
                }
                _connections[destination.ToString()] = stream;
                _ = ReadLoop(client, stream);
            }
            await stream.WriteAsync(data);
        }

        internal override void Close()
        {
            _listener.Stop();
            foreach (var stream in _connections.Values) stream.Close();
        }
    }

    /// <summary>
    /// SIP over TLS, client side: the connections this end opens are TLS, with the server's certificate checked
    /// against the name it was reached by. It holds no certificate, so connections made to it are closed.
    /// </summary>
    public class SIPTLSChannel : SIPTCPChannel
    {
        public SIPTLSChannel(IPEndPoint endPoint, bool useDualMode) : base(endPoint, useDualMode)
        {
        }

        internal override string Protocol => "TLS";

        protected override async Task<Stream> OpenAsync(TcpClient client, string? serverName)
        {
            if (serverName == null) throw new NotSupportedException("Este canal TLS no tiene certificado de servidor.");
            var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsClientAsync(serverName);
            return tls;
        }
    }

    public class SIPTransport
    {
        private static readonly ILogger Logger = LogFactory.CreateLogger<SIPTransport>();

        private readonly List<SIPChannel> _channels = new();
        private readonly List<Func<SIPRequest, bool>> _requestHandlers = new();
        private readonly ConcurrentDictionary<string, Action<SIPResponse>> _pending = new();

        /// <summary>Requests that no user agent's dialogue or pending call took.</summary>
        public event Func<SIPEndPoint, SIPEndPoint, SIPRequest, Task>? SIPTransportRequestReceived;

        public void AddSIPChannel(SIPChannel channel)
        {
            channel.Transport = this;
            _channels.Add(channel);
        }

        public void Shutdown()
        {
            foreach (var channel in _channels) channel.Close();
        }

        /// <summary>
        /// Every message leaves through the first channel that was added, whatever the destination;
        /// SIPSorcery picks the channel that matches the end point's protocol.
        /// </summary>
        private SIPChannel Channel => _channels.Count > 0 ? _channels[0] : throw new InvalidOperationException("El transporte SIP no tiene canales.");

        internal void AddRequestHandler(Func<SIPRequest, bool> handler)
        {
            lock (_requestHandlers) _requestHandlers.Add(handler);
        }

        /// <summary>The address and port this machine uses towards the destination.</summary>
        internal IPEndPoint LocalEndPointFor(SIPEndPoint destination)
        {
            var listening = Channel.ListeningEndPoint;
            if (!listening.Address.Equals(IPAddress.Any)) return listening;
            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            probe.Connect(destination.EndPoint);
            return new IPEndPoint(((IPEndPoint)probe.LocalEndPoint!).Address, listening.Port);
        }

        internal string NewVia(SIPEndPoint destination) =>
            $"SIP/2.0/{Channel.Protocol} {LocalEndPointFor(destination)};rport;branch=z9hG4bK{NewId()}";

        internal static string NewId() => Guid.NewGuid().ToString("N")[..16];

        internal Task SendAsync(SIPEndPoint destination, SIPMessage message)
        {
            var text = message.ToString();
            Logger.LogDebug("SIP enviado a {Destination}:\n{Message}", destination, text);
            return Channel.SendAsync(destination.EndPoint, Encoding.UTF8.GetBytes(text), destination.ServerName ?? destination.EndPoint.Address.ToString());
        }

        public Task SendResponseAsync(SIPResponse response) => SendAsync(response.RemoteSIPEndPoint!, response);

        /// <summary>Sends a request; every response to it (same Call-ID and CSeq) goes to the handler.</summary>
        internal Task SendRequestAsync(SIPEndPoint destination, SIPRequest request, Action<SIPResponse>? onResponse)
        {
            if (onResponse != null) _pending[Key(request)] = onResponse;
            return SendAsync(destination, request);
        }

        /// <summary>Sends a request and waits for its final response; null when none comes in time.</summary>
        internal async Task<SIPResponse?> RequestAsync(SIPEndPoint destination, SIPRequest request, TimeSpan timeout, CancellationToken ct = default)
        {
            var final = new TaskCompletionSource<SIPResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            await SendRequestAsync(destination, request, r => { if (r.StatusCode >= 200) final.TrySetResult(r); });
            try
            {
                return await final.Task.WaitAsync(timeout, ct);
            }
            catch (TimeoutException)
            {
                return null;
            }
            finally
            {
                _pending.TryRemove(Key(request), out _);
            }
        }

        private static string Key(SIPMessage message) => message.Header.CallId + "|" + message.Header["CSeq"];

        internal void Receive(IPEndPoint remote, string text)
        {
            try
            {
                Logger.LogDebug("SIP recibido de {Remote}:\n{Message}", remote, text);
                switch (SIPMessage.Parse(text, new SIPEndPoint(remote)))
                {
                    case SIPResponse response:
                        if (_pending.TryGetValue(Key(response), out var handler)) handler(response);
                        break;
                    case SIPRequest request:
                        Func<SIPRequest, bool>[] handlers;
                        lock (_requestHandlers) handlers = _requestHandlers.ToArray();
                        if (!handlers.Any(h => h(request)))
                            SIPTransportRequestReceived?.Invoke(new SIPEndPoint(Channel.ListeningEndPoint), request.RemoteSIPEndPoint!, request);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Mensaje SIP de {Remote} descartado.", remote);
            }
        }
    }

    /// <summary>Server side of an INVITE that only gets a final response.</summary>
    public class UASInviteTransaction
    {
        private readonly SIPTransport _transport;

        /// <summary>
        /// outboundProxy and noCDR are ignored in this stub, where only the transport is kept;
        /// SIPSorcery's transaction uses them.
        /// </summary>
        public UASInviteTransaction(SIPTransport transport, SIPRequest request, SIPEndPoint? outboundProxy, bool noCDR)
        {
            _transport = transport;
        }

        public void SendFinalResponse(SIPResponse response)
        {
            if (response.Header.To?.ToTag == null) response.Header["To"] += ";tag=" + SIPTransport.NewId();
            _ = _transport.SendResponseAsync(response);
        }
    }
}
