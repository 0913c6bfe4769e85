/*
 * Drives SipTransportManager and SipCallManager over real UDP or TLS sockets against FarEnd, which
 * plays registrar, proxy and remote party on loopback, and checks both the SIP messages sent and
 * the events raised. Start builds the settings, initialises the transport, creates the call
 * manager on that transport, routes incoming INVITEs to it and begins registration. Manager events
 * land in two locked lists that Seen polls. Connected and Consult bring a call up to the state
 * later steps need, so each test runs its steps in order against one far end.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using NorraTor.Core.Models;
using NorraTor.Core.Sip;
using SIPSorceryMedia.Abstractions;
using Xunit;

namespace NorraTor.Core.Tests;

/// <summary>Registration, calls and transfers through SipTransportManager and SipCallManager, joined as the main window joins them, against a far end on loopback.</summary>
public sealed class SipCallManagerTests : IDisposable
{
    /// <summary>
    /// Created once per test; its Port is what Start puts in SipServer, so every request goes to it
    /// unless a test changes the settings.
    /// </summary>
    private readonly FarEnd _far = new();
    private readonly SipTransportManager _transport = new();
    private readonly Audio _audio = new();
    /// <summary>
    /// Status texts and event names arrive from the SIP stack's threads, so every read and write of
    /// these lists takes a lock on the list.
    /// </summary>
    private readonly List<string> _status = new();
    private readonly List<string> _events = new();
    private SipCallManager _calls = null!;
    private AccountSettings _settings = null!;

    /// <summary>
    /// Counts the pause and resume calls made on the call's audio so the mute test can check that
    /// each toggle reached the endpoint exactly once.
    /// </summary>
    private sealed class Audio : IAudioEndPoint
    {
        public int Paused, Resumed;
        public Task PauseAudio() { Paused++; return Task.CompletedTask; }
        public Task ResumeAudio() { Resumed++; return Task.CompletedTask; }
    }

    /// <summary>
    /// Binding to port 0 lets the operating system pick an unused UDP port; the probe socket is
    /// disposed on return, so the number is only free at the time it was read.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        probe.Bind(new IPEndPoint(IPAddress.Any, 0));
        return ((IPEndPoint)probe.LocalEndPoint!).Port;
    }

    private async Task Start(Action<AccountSettings>? edit = null)
    {
        _settings = new AccountSettings
        {
            SipServer = $"127.0.0.1:{_far.Port}", Username = "101", Password = "secret", Domain = "norra.test", LocalSipPort = FreePort(),
        };
        // The optional edit runs after the defaults are set, so a test can override any field,
        // including the port, before the transport is initialised.
        edit?.Invoke(_settings);
        await _transport.InitialiseAsync(_settings);
        _calls = new SipCallManager(_transport.SIPTransport, () => _audio);
        // Returning false leaves the INVITE to the transport; the busy test expects a 486 for the
        // second INVITE refused here while the first is still pending.
        _transport.IncomingCall += request =>
        {
            if (_calls.IsCallActive || _calls.HasPendingIncomingCall) return false;
            _calls.NotifyIncomingCall(request);
            return true;
        };
        _calls.StatusMessage += m => { lock (_status) _status.Add(m); };
        _calls.RegistrationSucceeded += () => Log("registered");
        _calls.RegistrationFailed += e => Log("failed " + e);
        _calls.IncomingCallReceived += (number, name) => Log($"incoming {number} {name}");
        _calls.IncomingCallCancelled += () => Log("cancelled");
        _calls.CallAnswered += () => Log("answered");
        _calls.CallEnded += () => Log("ended");
        _calls.RemotePutOnHold += () => Log("remote hold");
        _calls.RemoteTookOffHold += () => Log("remote resume");
        _calls.ConsultCallAnswered += () => Log("consult answered");
        // Registration starts last, after every handler is attached, so the registered or failed
        // event cannot be raised before it is logged.
        _calls.StartRegistration(_settings);
    }

    private void Log(string e) { lock (_events) _events.Add(e); }

    /// <summary>
    /// Polls every 50 ms for up to 100 rounds, about five seconds, then fails and lists everything
    /// that was seen.
    /// </summary>
    private async Task Seen(string e, List<string>? list = null)
    {
        list ??= _events;
        for (var i = 0; i < 100; i++)
        {
            lock (list) if (list.Contains(e)) return;
            await Task.Delay(50);
        }
        Assert.Fail($"'{e}' not seen in: {string.Join(" / ", list)}");
    }

    /// <summary>An outgoing call to 200 that the far end answers; returns the INVITE it got.</summary>
    private async Task<string> Connected()
    {
        await _calls.CallAsync("200");
        var invite = await _far.Receive("INVITE");
        // The far end's 200 carries its Contact and an SDP answer, which is what raises the
        // manager's answered event; the ACK read after it completes the INVITE exchange.
        _far.Reply(invite, "200 OK", _far.Contact + "Content-Type: application/sdp\r\n", _far.Sdp());
        await Seen("answered");
        await _far.Receive("ACK");
        return invite;
    }

    private static string Md5(string s) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));

    [Fact]
    public async Task Registration_answers_the_digest_challenge_refreshes_before_the_granted_expiry_and_unregisters()
    {
        await Start();
        var first = await _far.Receive("REGISTER");
        // Without credentials the first REGISTER gets a 401 with a digest challenge that uses
        // qop=auth, so the retry must include nc and cnonce.
        _far.Reply(first, "401 Unauthorized", "WWW-Authenticate: Digest realm=\"norra.test\",nonce=\"n0nce\",qop=\"auth\"\r\n");
        var second = await _far.Receive("REGISTER");
        var auth = FarEnd.Header(second, "Authorization");
        string Field(string name) => Regex.Match(auth, name + "=\"?([^\",]*)").Groups[1].Value;
        // Digest with qop=auth: the response is MD5 of HA1:nonce:nc:cnonce:auth:HA2, where HA1 is
        // MD5 of user:realm:password and HA2 is MD5 of REGISTER:uri, with nc, cnonce and uri read
        // back from the client's own header.
        var expected = Md5($"{Md5("101:norra.test:secret")}:n0nce:{Field("nc")}:{Field("cnonce")}:auth:{Md5("REGISTER:" + Field("uri"))}");
        Assert.Equal(expected, Field("response"));
        // With no proxy set, the To URI uses the server's host instead of the Domain setting; the
        // proxy test checks the opposite case.
        Assert.Contains("sip:101@127.0.0.1", FarEnd.Header(second, "To"));
        // The registrar grants only 2 seconds, so the refresh REGISTER with Expires: 300 must
        // arrive, and the check below must pass, before those 2 seconds run out.
        _far.Reply(second, "200 OK", $"Contact: {FarEnd.Header(second, "Contact")};expires=2\r\n");
        var granted = Stopwatch.StartNew();
        await Seen("registered");
        Assert.True(_calls.IsRegistered);
        _far.Reply(await _far.Receive("REGISTER", "Expires: 300"), "200 OK");
        Assert.True(granted.Elapsed < TimeSpan.FromSeconds(2));

        // Shutdown and Dispose run on a pool thread so this method can still receive and answer
        // the unregistering REGISTERs; the task is awaited at the end.
        var close = Task.Run(() => { _calls.Shutdown(); _transport.Dispose(); });
        // The unregister with Expires: 0 is challenged again with a new nonce, and the retry must
        // answer that nonce rather than the first one.
        _far.Reply(await _far.Receive("REGISTER", "Expires: 0"), "401 Unauthorized", "WWW-Authenticate: Digest realm=\"norra.test\",nonce=\"n2\"\r\n");
        Assert.Contains("nonce=\"n2\"", FarEnd.Header(await _far.Receive("REGISTER", "Expires: 0"), "Authorization"));
        await close;
    }

    [Fact]
    public async Task Registration_goes_through_the_proxy_and_reports_a_refusal()
    {
        await Start(s =>
        {
            // The server name can never resolve, so the REGISTER can only reach the far end
            // through the proxy, and its To URI must carry the Domain setting.
            s.SipServer = "pbx.invalid";
            s.SipProxy = $"127.0.0.1:{_far.Port}";
        });
        var register = await _far.Receive("REGISTER");
        Assert.Contains("sip:101@norra.test", FarEnd.Header(register, "To"));
        _far.Reply(register, "403 Forbidden");
        await Seen("failed 403 Forbidden");
        Assert.False(_calls.IsRegistered);
    }

    [Fact]
    public async Task Registration_over_TLS_runs_on_a_TLS_connection_to_the_registrar()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        roots.Open(OpenFlags.ReadWrite);
        roots.Add(certificate);
        var registrar = new TcpListener(IPAddress.Loopback, 0);
        registrar.Start();
        try
        {
            await Start(s =>
            {
                s.Transport = SipTransportProtocol.TLS;
                s.SipServer = $"127.0.0.1:{((IPEndPoint)registrar.LocalEndpoint).Port}";
            });
            using var connection = await registrar.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5));
            using var tls = new SslStream(connection.GetStream());
            await tls.AuthenticateAsServerAsync(certificate).WaitAsync(TimeSpan.FromSeconds(5));
            var buffer = new byte[8192];
            // A single read of up to 8192 bytes is taken as the whole REGISTER.
            var register = Encoding.UTF8.GetString(buffer, 0, await tls.ReadAsync(buffer, new CancellationTokenSource(5000).Token));
            Assert.StartsWith("SIP/2.0/TLS ", FarEnd.Header(register, "Via"));
            // Replies from the far end now go over this TLS stream rather than its UDP socket.
            _far.Tls = tls;
            _far.Reply(register, "200 OK");
            await Seen("registered");
        }
        finally
        {
            roots.Remove(certificate);
            registrar.Stop();
        }
    }

    [Fact]
    public async Task Outgoing_call_uses_prefix_hidden_id_proxy_route_and_public_address_then_hangs_up()
    {
        await Start(s =>
        {
            s.DialingPrefix = "9";
            s.HideCallerId = true;
            s.SipProxy = $"127.0.0.1:{_far.Port}";
            s.PublicAddress = "198.51.100.7";
        });
        // A blank number sends no INVITE; the only result is the status message asking for a
        // number first.
        await _calls.CallAsync(" ");
        await Seen("Introduce un número antes de llamar.", _status);

        await _calls.CallAsync("555");
        var invite = await _far.Receive("INVITE");
        // The dialling prefix 9 is put in front of 555 in the request URI, the hidden caller ID
        // turns From into the anonymous URI, the proxy appears as a loose-routing Route, and the
        // public address replaces the local one in the SDP connection line.
        Assert.StartsWith($"INVITE sip:9555@127.0.0.1:{_far.Port} ", invite);
        Assert.Contains("sip:anonymous@anonymous.invalid", FarEnd.Header(invite, "From"));
        Assert.Equal($"<sip:127.0.0.1:{_far.Port};lr>", FarEnd.Header(invite, "Route"));
        Assert.Contains("c=IN IP4 198.51.100.7", invite);
        _far.Reply(invite, "180 Ringing");
        await Seen("Sonando...", _status);
        _far.Reply(invite, "200 OK", _far.Contact + "Content-Type: application/sdp\r\n", _far.Sdp());
        await Seen("answered");
        Assert.True(_calls.IsCallActive);

        _calls.Hangup();
        var bye = await _far.Receive("BYE");
        Assert.Equal(FarEnd.Header(invite, "Call-ID"), FarEnd.Header(bye, "Call-ID"));
        Assert.False(_calls.IsCallActive);
    }

    [Fact]
    public async Task Outgoing_call_cancelled_while_ringing()
    {
        await Start();
        await _calls.CallAsync("200");
        var invite = await _far.Receive("INVITE");
        _far.Reply(invite, "180 Ringing");
        await Seen("Sonando...", _status);
        // CANCEL is sent while the INVITE is still ringing; the far end then ends the INVITE with
        // 487, which must be acknowledged with an ACK whose CSeq number is 1, the same as the
        // INVITE's.
        _calls.CancelOutgoingCall();
        var cancel = await _far.Receive("CANCEL");
        _far.Reply(cancel, "200 OK");
        _far.Reply(invite, "487 Request Terminated");
        await Seen("ended");
        Assert.Contains("1 ACK", await _far.Receive("ACK"));
    }

    [Fact]
    public async Task Incoming_call_is_shown_and_answered()
    {
        await Start();
        // Requests from the far end need a target, here the client's configured local SIP port.
        _far.Peer = new IPEndPoint(IPAddress.Loopback, _settings.LocalSipPort);
        _far.Request("INVITE", "in-1", 1, body: _far.Sdp());
        await Seen("incoming 200 Ana");
        Assert.True(_calls.HasPendingIncomingCall);
        // An INVITE that is accepted is answered with 180 straight away, before anyone calls
        // AnswerAsync.
        await _far.Receive("SIP/2.0 180");

        Assert.True(await _calls.AnswerAsync());
        var ok = await _far.Receive("SIP/2.0 200", "INVITE");
        Assert.Contains("m=audio", FarEnd.Body(ok));
        Assert.True(_calls.IsCallActive);
        Assert.Equal("in-1", _calls.CurrentSipCallId);

        _far.Request("BYE", "in-1", 2, toTag: "x");
        await Seen("ended");
        Assert.False(_calls.IsCallActive);
    }

    [Fact]
    public async Task Incoming_call_rejected_cancelled_or_declined_while_busy()
    {
        await Start();
        _far.Peer = new IPEndPoint(IPAddress.Loopback, _settings.LocalSipPort);
        _far.Request("INVITE", "in-2", 1, body: _far.Sdp());
        await Seen("incoming 200 Ana");
        // A second INVITE while in-2 is pending is refused with 486; RejectIncomingCall then sends
        // 486 for in-2 itself.
        _far.Request("INVITE", "in-3", 1, body: _far.Sdp());
        Assert.Contains("Call-ID: in-3", await _far.Receive("SIP/2.0 486"));
        _calls.RejectIncomingCall();
        Assert.Contains("Call-ID: in-2", await _far.Receive("SIP/2.0 486"));
        Assert.False(_calls.HasPendingIncomingCall);

        _far.Request("INVITE", "in-4", 1, body: _far.Sdp());
        await _far.Receive("SIP/2.0 180", "in-4");
        // A CANCEL for a ringing INVITE raises the cancelled event and ends the INVITE with 487.
        _far.Request("CANCEL", "in-4", 1);
        await Seen("cancelled");
        await _far.Receive("SIP/2.0 487", "in-4");
        Assert.False(_calls.HasPendingIncomingCall);

        // OPTIONS is answered with 200 even when no call is active.
        _far.Request("OPTIONS", "opt-1", 1);
        await _far.Receive("SIP/2.0 200", "opt-1");
    }

    [Fact]
    public async Task Hold_both_ways_mute_and_dtmf()
    {
        await Start();
        var invite = await Connected();
        var callId = FarEnd.Header(invite, "Call-ID");

        // Local hold is a re-INVITE offering sendonly; the far end answers recvonly. Resuming
        // offers sendrecv, and IsOnHold is already false before that re-INVITE is answered.
        await _calls.ToggleHoldAsync();
        var hold = await _far.Receive("INVITE", callId);
        Assert.Contains("a=sendonly", hold);
        _far.Reply(hold, "200 OK", "", _far.Sdp("recvonly"));
        Assert.True(_calls.IsOnHold);
        await _calls.ToggleHoldAsync();
        Assert.Contains("a=sendrecv", await _far.Receive("INVITE", callId));
        Assert.False(_calls.IsOnHold);

        // A remote re-INVITE offering sendonly raises remote hold and is answered recvonly; the
        // next one with CSeq 11 offers sendrecv and telephone-event on payload 96, which raises
        // remote resume.
        _far.Request("INVITE", callId, 10, body: _far.Sdp("sendonly"), toTag: "x");
        await Seen("remote hold");
        Assert.Contains("a=recvonly", await _far.Receive("SIP/2.0 200", "10 INVITE"));
        _far.Request("INVITE", callId, 11, body: _far.Sdp(telephoneEvent: 96), toTag: "x");
        await Seen("remote resume");

        _calls.ToggleMute();
        Assert.True(_calls.IsMuted);
        _calls.ToggleMute();
        // Muting pauses the audio endpoint and unmuting resumes it, so one toggle each way gives
        // one pause, one resume and an unmuted call.
        Assert.Equal((1, 1, false), (_audio.Paused, _audio.Resumed, _calls.IsMuted));

        Assert.Contains("a=rtpmap:96 telephone-event/8000", await _far.Receive("SIP/2.0 200", "11 INVITE"));

        await _calls.SendDtmfAsync(11);
        var rtp = (await _far.Rtp.ReceiveAsync(new CancellationTokenSource(5000).Token)).Buffer;
        // In the RTP packet, the low seven bits of byte 1 are the payload type, which must be the
        // negotiated 96. Byte 12 is the first payload byte after the 12-byte header, which is the
        // DTMF event, here 11.
        Assert.Equal((96, 11), (rtp[1] & 0x7F, (int)rtp[12]));
    }

    [Fact]
    public async Task Blind_transfer_refuses_an_empty_target_reports_a_failed_notify_and_hangs_up_on_200()
    {
        await Start();
        var callId = FarEnd.Header(await Connected(), "Call-ID");
        // An empty target fails at once with a status message and no REFER.
        Assert.False(await _calls.BlindTransferAsync(""));
        await Seen("Destino de transferencia no válido.", _status);
        var transfer = _calls.BlindTransferAsync("300");
        var refer = await _far.Receive("REFER", callId);
        Assert.Equal($"<sip:300@127.0.0.1:{_far.Port}>", FarEnd.Header(refer, "Refer-To"));
        _far.Reply(refer, "202 Accepted");
        Assert.True(await transfer);

        // Only a final failure in the sipfrag is reported: 100 Trying is ignored and 486 keeps the
        // call up. 200 OK makes the manager send BYE, and the failure message must appear only
        // once.
        _far.Request("NOTIFY", callId, 19, "Event: refer\r\nContent-Type: message/sipfrag\r\n", "SIP/2.0 100 Trying", toTag: "x");
        _far.Request("NOTIFY", callId, 20, "Event: refer\r\nContent-Type: message/sipfrag\r\n", "SIP/2.0 486 Busy Here", toTag: "x");
        await Seen("La transferencia no se pudo completar.", _status);
        Assert.True(_calls.IsCallActive);
        _far.Request("NOTIFY", callId, 21, "Event: refer\r\nContent-Type: message/sipfrag\r\n", "SIP/2.0 200 OK", toTag: "x");
        await _far.Receive("BYE", callId);
        await Seen("ended");
        Assert.Single(_status, m => m == "La transferencia no se pudo completar.");
    }

    [Fact]
    public async Task Attended_transfer_completes_with_replaces()
    {
        await Start();
        var callId = FarEnd.Header(await Connected(), "Call-ID");
        var consultCallId = await Consult(callId);

        Assert.True(await CompleteWhenAccepted(callId, consultCallId));
        await Seen("ended");
        Assert.False(_calls.IsConsulting);
    }

    private async Task<bool> CompleteWhenAccepted(string callId, string consultCallId)
    {
        var complete = _calls.CompleteAttendedTransferAsync();
        var refer = await _far.Receive("REFER", callId);
        // Replaces names the consultation dialog with its Call-ID, the far end's to-tag "far" and
        // the local from-tag; the ';' and '=' characters are escaped as %3B and %3D inside the
        // Refer-To URI.
        Assert.Matches($"^<sip:far@127.0.0.1:{_far.Port}\\?Replaces={consultCallId}%3Bto-tag%3Dfar%3Bfrom-tag%3D\\w+>$", FarEnd.Header(refer, "Refer-To"));
        _far.Reply(refer, "202 Accepted");
        return await complete;
    }

    /// <summary>Starts the consultation call to 300: the first call goes on hold and the far end answers the second.</summary>
    private async Task<string> Consult(string callId)
    {
        await _calls.StartAttendedTransferAsync("300");
        // Starting the transfer first holds the original call with a re-INVITE, which is answered
        // recvonly, and only then sends the consultation INVITE to 300.
        _far.Reply(await _far.Receive("INVITE", callId), "200 OK", "", _far.Sdp("recvonly"));
        var consult = await _far.Receive("INVITE sip:300@");
        _far.Reply(consult, "200 OK", _far.Contact + "Content-Type: application/sdp\r\n", _far.Sdp());
        await Seen("consult answered");
        Assert.True(_calls.IsConsultCallActive);
        return FarEnd.Header(consult, "Call-ID");
    }

    [Fact]
    public async Task Attended_transfer_cancelled_returns_to_the_held_call()
    {
        await Start();
        var callId = FarEnd.Header(await Connected(), "Call-ID");
        var consultCallId = await Consult(callId);

        // Cancelling hangs up the consultation with BYE and resumes the held call with a sendrecv
        // re-INVITE, so the first call ends active and not on hold.
        await _calls.CancelAttendedTransferAsync();
        await _far.Receive("BYE", consultCallId);
        Assert.Contains("a=sendrecv", await _far.Receive("INVITE", callId));
        Assert.False(_calls.IsConsulting);
        Assert.True(_calls.IsCallActive);
        Assert.False(_calls.IsOnHold);
    }

    [Fact]
    public async Task A_busy_local_port_falls_back_to_a_free_one()
    {
        // The UdpClient keeps the port bound for the whole test. The REGISTER must come from
        // another port, while the settings still hold the busy one.
        using var busy = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        await Start(s => s.LocalSipPort = ((IPEndPoint)busy.Client.LocalEndPoint!).Port);
        await _far.Receive("REGISTER");
        Assert.NotEqual(_settings.LocalSipPort, _far.Peer.Port);
    }

    public void Dispose()
    {
        // Shutdown runs only if Start created the manager; the transport is disposed after the
        // manager and before the far end.
        _calls?.Shutdown();
        _transport.Dispose();
        _far.Dispose();
    }
}
