// Stand-in for the SIPSorcery library (not served here): the call and registration user agents.
// Calls: INVITE/ACK/BYE/CANCEL with SDP, hold by re-INVITE, REFER transfers and their NOTIFYs.
// Registration: REGISTER with MD5 digest on 401/407, refreshed ahead of the granted expiry, and removed on Stop(true).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.Media;

namespace SIPSorcery.SIP.App
{
    /// <summary>
    /// SIPUserAgent hooks OnRequest into the transport when it is built. It matches each incoming
    /// request by Call-ID, either to its one pending incoming INVITE or to its one Dialogue, and
    /// builds every in-dialogue request from the stored dialogue with a CSeq one higher than the
    /// last. SIPRegistrationUserAgent runs its loop on a pool task until Stop cancels it. Both
    /// agents answer a 401 or 407 challenge once, through Digest.
    /// </summary>
    public enum SIPCallDirection { None, In, Out }

    public class SIPCallDescriptor
    {
        /// <summary>
        /// This stub keeps only username, password, uri, from, routeSet and mangleIPAddress, and
        /// drops to, customHeaders, authUsername, callDirection, contentType and content, which
        /// SIPSorcery's descriptor keeps. So here the INVITE always carries the generated SDP and a
        /// To built from uri, and digest uses Username rather than authUsername.
        /// </summary>
        public SIPCallDescriptor(string username, string password, string uri, string from, string? to, string? routeSet,
            string[]? customHeaders, string? authUsername, SIPCallDirection callDirection, string contentType, string? content,
            IPAddress? mangleIPAddress)
        {
            Username = username;
            Password = password;
            Uri = uri;
            From = from;
            RouteSet = routeSet;
            MangleIPAddress = mangleIPAddress;
        }

        public string Username { get; }
        public string Password { get; }
        public string Uri { get; }
        public string From { get; }
        public string? RouteSet { get; }
        /// <summary>Address announced in the SDP instead of this machine's own.</summary>
        public IPAddress? MangleIPAddress { get; }
    }

    public class SIPDialogue
    {
        public string CallId { get; init; } = "";
        internal string LocalTag { get; init; } = "";
        internal string RemoteTag { get; init; } = "";
        internal string LocalUserField { get; init; } = "";
        internal string RemoteUserField { get; init; } = "";
        internal SIPURI RemoteTarget { get; init; } = null!;
        internal string? RouteSet { get; init; }
        internal SIPEndPoint RemoteEndPoint { get; init; } = null!;
        internal int CSeq { get; set; }
    }

    /// <summary>An incoming INVITE waiting to be answered or rejected.</summary>
    public class SIPServerUserAgent
    {
        private readonly SIPTransport _transport;

        internal SIPServerUserAgent(SIPTransport transport, SIPRequest invite)
        {
            _transport = transport;
            Invite = invite;
        }

        internal SIPRequest Invite { get; }
        internal string ToTag { get; } = SIPTransport.NewId();
        internal bool Done { get; set; }

        internal SIPResponse Response(SIPResponseStatusCodesEnum status, string? reason = null)
        {
            var response = SIPResponse.GetResponse(Invite, status, reason);
            response.Header["To"] += ";tag=" + ToTag;
            return response;
        }

        public void Reject(SIPResponseStatusCodesEnum status, string? reason)
        {
            if (Done) return;
            Done = true;
            _ = _transport.SendResponseAsync(Response(status, reason));
        }
    }

    public class SIPUserAgent
    {
        private readonly SIPTransport _transport;
        private SIPCallDescriptor? _descriptor;
        private SIPRequest? _invite;
        private SIPEndPoint? _inviteDestination;
        private bool _authSent;
        private SIPServerUserAgent? _incoming;
        private VoIPMediaSession? _media;

        /// <summary>
        /// outboundProxy is ignored in this stub, where each INVITE goes to the route set or to the
        /// DNS-resolved request URI; SIPSorcery sends requests through the proxy it is given.
        /// </summary>
        public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy)
        {
            _transport = transport;
            _transport.AddRequestHandler(OnRequest);
        }

        public event Action<SIPUserAgent, SIPResponse>? ClientCallTrying;
        public event Action<SIPUserAgent, SIPResponse>? ClientCallRinging;
        public event Action<SIPUserAgent, SIPResponse>? ClientCallAnswered;
        public event Action<SIPUserAgent, string, SIPResponse?>? ClientCallFailed;
        public event Action<SIPDialogue>? OnCallHungup;
        public event Action<SIPServerUserAgent, SIPRequest>? ServerCallCancelled;
        public event Action? RemotePutOnHold;
        public event Action? RemoteTookOffHold;
        /// <summary>The sipfrag body of a NOTIFY for a transfer this agent asked for.</summary>
        public event Action<string>? OnTransferNotify;

        public SIPDialogue? Dialogue { get; private set; }
        public bool IsCallActive => Dialogue != null;
        public bool IsOnLocalHold { get; private set; }
        public bool IsOnRemoteHold { get; private set; }

        public async Task<bool> InitiateCallAsync(SIPCallDescriptor descriptor, VoIPMediaSession mediaSession)
        {
            _descriptor = descriptor;
            _media = mediaSession;
            _authSent = false;
            var uri = SIPURI.ParseSIPURIRelaxed(descriptor.Uri);
            var nextHop = descriptor.RouteSet != null ? SIPURI.ParseSIPURIRelaxed(descriptor.RouteSet.Trim().Trim('<', '>')) : uri;
            _inviteDestination = await SIPDns.ResolveAsync(nextHop, false, CancellationToken.None);
            if (_inviteDestination == null)
            {
                ClientCallFailed?.Invoke(this, $"No se pudo resolver {nextHop.Host}", null);
                return false;
            }

            var local = _transport.LocalEndPointFor(_inviteDestination);
            var invite = new SIPRequest(SIPMethodsEnum.INVITE, uri);
            invite.Header["Via"] = _transport.NewVia(_inviteDestination);
            invite.Header["Max-Forwards"] = "70";
            invite.Header["From"] = descriptor.From + ";tag=" + SIPTransport.NewId();
            invite.Header["To"] = $"<{uri}>";
            invite.Header["Call-ID"] = SIPTransport.NewId();
            invite.Header["CSeq"] = "1 INVITE";
            invite.Header["Contact"] = $"<sip:{descriptor.Username}@{local}>";
            invite.Header["Route"] = descriptor.RouteSet;
            invite.Header["Content-Type"] = "application/sdp";
            invite.Body = mediaSession.CreateSdp(descriptor.MangleIPAddress ?? local.Address, answer: false);
            _invite = invite;
            await _transport.SendRequestAsync(_inviteDestination, invite, OnInviteResponse);
            return true;
        }

        private void OnInviteResponse(SIPResponse response)
        {
            var invite = _invite;
            if (invite == null || Dialogue != null) return;
            if (response.StatusCode < 200)
            {
                if (response.StatusCode == 100) ClientCallTrying?.Invoke(this, response);
                else ClientCallRinging?.Invoke(this, response);
                return;
            }

            if (response.StatusCode >= 300)
            {
                SendAck(invite, response, invite.Header["Via"]!, _inviteDestination!);
                var challenge = response.Header["WWW-Authenticate"] ?? response.Header["Proxy-Authenticate"];
                if (challenge != null && !_authSent)
                {
                    _authSent = true;
                    invite.Header[response.StatusCode == 407 ? "Proxy-Authorization" : "Authorization"] =
                        Digest.Authorization(challenge, _descriptor!.Username, _descriptor.Password, "INVITE", invite.URI.ToString());
                    invite.Header["CSeq"] = $"{invite.Header.CSeq + 1} INVITE";
                    invite.Header["Via"] = _transport.NewVia(_inviteDestination!);
                    _ = _transport.SendRequestAsync(_inviteDestination!, invite, OnInviteResponse);
                    return;
                }
                _invite = null;
                _media?.Close();
                ClientCallFailed?.Invoke(this, $"{response.StatusCode} {response.ReasonPhrase}", response);
                return;
            }

            var remoteTarget = ContactOf(response) ?? invite.URI;
            Dialogue = new SIPDialogue
            {
                CallId = invite.Header.CallId,
                LocalTag = invite.Header.From?.FromTag ?? "",
                RemoteTag = response.Header.To?.ToTag ?? "",
                LocalUserField = invite.Header["From"]!,
                RemoteUserField = response.Header["To"]!,
                RemoteTarget = remoteTarget,
                RouteSet = invite.Header["Route"],
                RemoteEndPoint = invite.Header["Route"] != null ? _inviteDestination! : SIPEndPoint.TryParse(remoteTarget.Host) ?? _inviteDestination!,
                CSeq = invite.Header.CSeq,
            };
            SendAck(invite, response, _transport.NewVia(Dialogue.RemoteEndPoint), Dialogue.RemoteEndPoint);
            _media!.SetRemoteDescription(response.Body);
            ClientCallAnswered?.Invoke(this, response);
        }

        private void SendAck(SIPRequest invite, SIPResponse response, string via, SIPEndPoint destination)
        {
            var ack = new SIPRequest(SIPMethodsEnum.ACK, response.StatusCode < 300 ? ContactOf(response) ?? invite.URI : invite.URI);
            ack.Header["Via"] = via;
            ack.Header["Max-Forwards"] = "70";
            ack.Header["From"] = invite.Header["From"];
            ack.Header["To"] = response.Header["To"];
            ack.Header["Call-ID"] = invite.Header.CallId;
            ack.Header["CSeq"] = $"{invite.Header.CSeq} ACK";
            ack.Header["Route"] = invite.Header["Route"];
            _ = _transport.SendAsync(destination, ack);
        }

        private static SIPURI? ContactOf(SIPMessage message) =>
            message.Header["Contact"] is { } contact ? SIPNameAddrHeader.Parse(contact).Uri : null;

        /// <summary>Cancels the outgoing call while it has no final response.</summary>
        public void Cancel()
        {
            var invite = _invite;
            if (invite == null || Dialogue != null) return;
            var cancel = new SIPRequest(SIPMethodsEnum.CANCEL, invite.URI);
            foreach (var name in new[] { "Via", "Max-Forwards", "From", "To", "Call-ID", "Route" })
                cancel.Header[name] = invite.Header[name];
            cancel.Header["CSeq"] = $"{invite.Header.CSeq} CANCEL";
            _ = _transport.SendRequestAsync(_inviteDestination!, cancel, null);
        }

        public SIPServerUserAgent AcceptCall(SIPRequest invite)
        {
            _incoming = new SIPServerUserAgent(_transport, invite);
            _ = _transport.SendResponseAsync(_incoming.Response(SIPResponseStatusCodesEnum.Ringing));
            return _incoming;
        }

        public async Task<bool> Answer(SIPServerUserAgent uas, VoIPMediaSession mediaSession)
        {
            if (uas.Done) return false;
            uas.Done = true;
            _media = mediaSession;
            var invite = uas.Invite;
            mediaSession.SetRemoteDescription(invite.Body);
            var local = _transport.LocalEndPointFor(invite.RemoteSIPEndPoint!);
            var ok = uas.Response(SIPResponseStatusCodesEnum.Ok);
            ok.Header["Contact"] = $"<sip:{invite.URI.User}@{local}>";
            ok.Header["Content-Type"] = "application/sdp";
            ok.Body = mediaSession.CreateSdp(local.Address, answer: true);
            var remoteTarget = ContactOf(invite) ?? invite.Header.From!.FromURI!;
            Dialogue = new SIPDialogue
            {
                CallId = invite.Header.CallId,
                LocalTag = uas.ToTag,
                RemoteTag = invite.Header.From?.FromTag ?? "",
                LocalUserField = ok.Header["To"]!,
                RemoteUserField = invite.Header["From"]!,
                RemoteTarget = remoteTarget,
                RemoteEndPoint = SIPEndPoint.TryParse(remoteTarget.Host) ?? invite.RemoteSIPEndPoint!,
            };
            IsOnLocalHold = IsOnRemoteHold = false;
            await _transport.SendResponseAsync(ok);
            return true;
        }

        private bool OnRequest(SIPRequest request)
        {
            var callId = request.Header.CallId;
            var incoming = _incoming;
            if (incoming != null && incoming.Invite.Header.CallId == callId && request.Method == SIPMethodsEnum.CANCEL)
            {
                _ = _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null));
                if (!incoming.Done)
                {
                    incoming.Reject(SIPResponseStatusCodesEnum.RequestTerminated, null);
                    ServerCallCancelled?.Invoke(incoming, request);
                }
                return true;
            }

            var dialogue = Dialogue;
            if (dialogue == null || dialogue.CallId != callId) return false;
            switch (request.Method)
            {
                case SIPMethodsEnum.ACK:
                    return true;
                case SIPMethodsEnum.BYE:
                    EndDialogue();
                    _ = _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null));
                    OnCallHungup?.Invoke(dialogue);
                    return true;
                case SIPMethodsEnum.INVITE:
                    _media!.SetRemoteDescription(request.Body);
                    var local = _transport.LocalEndPointFor(request.RemoteSIPEndPoint!);
                    var ok = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
                    ok.Header["Contact"] = $"<sip:{local}>";
                    ok.Header["Content-Type"] = "application/sdp";
                    ok.Body = _media.CreateSdp(_descriptor?.MangleIPAddress ?? local.Address, answer: true);
                    _ = _transport.SendResponseAsync(ok);
                    var held = _media.RemoteDirection is "sendonly" or "inactive";
                    if (held != IsOnRemoteHold)
                    {
                        IsOnRemoteHold = held;
                        (held ? RemotePutOnHold : RemoteTookOffHold)?.Invoke();
                    }
                    return true;
                case SIPMethodsEnum.NOTIFY:
                    _ = _transport.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null));
                    if (request.Header["Event"]?.StartsWith("refer", StringComparison.OrdinalIgnoreCase) == true)
                        OnTransferNotify?.Invoke(request.Body ?? "");
                    return true;
                default:
                    return false;
            }
        }

        private SIPRequest InDialogueRequest(SIPDialogue dialogue, SIPMethodsEnum method)
        {
            var request = new SIPRequest(method, dialogue.RemoteTarget);
            request.Header["Via"] = _transport.NewVia(dialogue.RemoteEndPoint);
            request.Header["Max-Forwards"] = "70";
            request.Header["From"] = dialogue.LocalUserField;
            request.Header["To"] = dialogue.RemoteUserField;
            request.Header["Call-ID"] = dialogue.CallId;
            request.Header["CSeq"] = $"{++dialogue.CSeq} {method}";
            request.Header["Route"] = dialogue.RouteSet;
            return request;
        }

        public void Hangup()
        {
            var dialogue = Dialogue;
            if (dialogue == null) return;
            EndDialogue();
            _ = _transport.SendRequestAsync(dialogue.RemoteEndPoint, InDialogueRequest(dialogue, SIPMethodsEnum.BYE), null);
        }

        /// <summary>Forgets the dialogue, both holds and the media, whichever side ended the call.</summary>
        private void EndDialogue()
        {
            Dialogue = null;
            IsOnLocalHold = IsOnRemoteHold = false;
            _media?.Close();
        }

        public void PutOnHold() => SendReinvite(hold: true);

        public void TakeOffHold() => SendReinvite(hold: false);

        private void SendReinvite(bool hold)
        {
            var dialogue = Dialogue;
            if (dialogue == null || _media == null) return;
            IsOnLocalHold = hold;
            var invite = InDialogueRequest(dialogue, SIPMethodsEnum.INVITE);
            var local = _transport.LocalEndPointFor(dialogue.RemoteEndPoint);
            invite.Header["Contact"] = $"<sip:{local}>";
            invite.Header["Content-Type"] = "application/sdp";
            invite.Body = _media.CreateSdp(_descriptor?.MangleIPAddress ?? local.Address, answer: false);
            _ = _transport.SendRequestAsync(dialogue.RemoteEndPoint, invite, response =>
            {
                if (response.StatusCode >= 200) SendAck(invite, response, _transport.NewVia(dialogue.RemoteEndPoint), dialogue.RemoteEndPoint);
            });
        }

        /// <summary>
        /// customHeaders, referredBy and replaces are ignored here. The REFER carries no custom
        /// headers and a Referred-By built from the local From URI, while SIPSorcery adds the
        /// custom headers it is given to the REFER.
        /// </summary>
        public Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken ct, string[]? customHeaders, string? referredBy, string? replaces) =>
            Refer($"<{destination}>", timeout, ct);

        /// <summary>Asks the far end to replace the consultation dialogue with itself (REFER with Replaces).</summary>
        public Task<bool> AttendedTransfer(SIPDialogue transferee, TimeSpan timeout, CancellationToken ct, string[]? customHeaders, string? referredBy, string? replaces)
        {
            // As in BlindTransfer, customHeaders, referredBy and replaces are ignored in this
            // stub; the Replaces value comes only from the transferee dialogue's Call-ID and tags.
            var target = Uri.EscapeDataString($"{transferee.CallId};to-tag={transferee.RemoteTag};from-tag={transferee.LocalTag}");
            return Refer($"<{transferee.RemoteTarget}?Replaces={target}>", timeout, ct);
        }

        private async Task<bool> Refer(string referTo, TimeSpan timeout, CancellationToken ct)
        {
            var dialogue = Dialogue;
            if (dialogue == null) return false;
            var refer = InDialogueRequest(dialogue, SIPMethodsEnum.REFER);
            refer.Header["Refer-To"] = referTo;
            refer.Header["Referred-By"] = SIPNameAddrHeader.Parse(dialogue.LocalUserField).Uri is { } self ? $"<{self}>" : null;
            refer.Header["Contact"] = $"<sip:{_transport.LocalEndPointFor(dialogue.RemoteEndPoint)}>";
            var response = await _transport.RequestAsync(dialogue.RemoteEndPoint, refer, timeout, ct);
            return response is { StatusCode: >= 200 and < 300 };
        }

        public Task SendDtmf(byte tone) => _media?.SendDtmf(tone) ?? Task.CompletedTask;
    }

    public class SIPRegistrationUserAgent
    {
        private readonly SIPTransport _transport;
        private readonly SIPEndPoint? _outboundProxy;
        private readonly SIPURI _aor;
        private readonly string _authUsername;
        private readonly string _password;
        private readonly string _registrarHost;
        private readonly SIPURI? _contact;
        private readonly int _expiry;
        private readonly int _attemptTimeoutSeconds;
        private readonly int _retryIntervalSeconds;
        private readonly int _maxAttempts;
        private readonly bool _exitOnUnequivocalFailure;
        private readonly string _callId = SIPTransport.NewId();
        private readonly string _fromTag = SIPTransport.NewId();
        private readonly CancellationTokenSource _cts = new();
        private int _cseq;
        private bool _registered;
        private string _contactSent = "";

        /// <summary>
        /// customHeaders is ignored in this stub, so each REGISTER carries no extra headers, unlike
        /// SIPSorcery, which adds them. realm is ignored too, and the digest takes its realm only
        /// from the challenge.
        /// </summary>
        public SIPRegistrationUserAgent(SIPTransport sipTransport, SIPEndPoint? outboundProxy, SIPURI sipAccountAOR, string authUsername,
            string password, string? realm, string registrarHost, SIPURI? contactURI, int expiry, string[]? customHeaders,
            int maxRegistrationAttemptTimeout, int registerFailureRetryInterval, int maxRegistrationAttempts, bool exitOnUnequivocalFailure)
        {
            _transport = sipTransport;
            _outboundProxy = outboundProxy;
            _aor = sipAccountAOR;
            _authUsername = authUsername;
            _password = password;
            _registrarHost = registrarHost;
            _contact = contactURI;
            _expiry = expiry;
            _attemptTimeoutSeconds = maxRegistrationAttemptTimeout;
            _retryIntervalSeconds = registerFailureRetryInterval;
            _maxAttempts = maxRegistrationAttempts;
            _exitOnUnequivocalFailure = exitOnUnequivocalFailure;
        }

        public SIPRegistrationUserAgent(SIPTransport sipTransport, string username, string password, string server, int expiry,
            int maxRegistrationAttemptTimeout, int registerFailureRetryInterval, int maxRegistrationAttempts,
            bool sendUsernameInContactHeader, bool exitOnUnequivocalFailure)
            : this(sipTransport, null, new SIPURI(username, SIPDns.SplitHostPort(server).Host, null), username, password, null, server,
                sendUsernameInContactHeader ? new SIPURI(username, IPAddress.Any.ToString(), null) : null, expiry, null,
                maxRegistrationAttemptTimeout, registerFailureRetryInterval, maxRegistrationAttempts, exitOnUnequivocalFailure)
        {
        }

        public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
        public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;
        public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;
        /// <summary>Part of the library's surface; this stand-in never removes a registration by itself.</summary>
        public event Action<SIPURI, SIPResponse?>? RegistrationRemoved;

        public void Start() => _ = Task.Run(RegistrationLoop);

        /// <summary>
        /// Stops refreshing; with sendZeroExpiryRegister the binding is removed at the registrar, digest retry included,
        /// before this returns (at most a few seconds), so that a transport shut down right after has sent it.
        /// </summary>
        public void Stop(bool sendZeroExpiryRegister = true)
        {
            _cts.Cancel();
            if (sendZeroExpiryRegister && _registered)
                Task.WhenAny(Task.Run(() => RegisterAsync(0)), Task.Delay(TimeSpan.FromSeconds(3))).Wait();
        }

        private async Task RegistrationLoop()
        {
            var failures = 0;
            while (!_cts.IsCancellationRequested)
            {
                double wait;
                try
                {
                    var response = await RegisterAsync(_expiry);
                    if (_cts.IsCancellationRequested) return;
                    if (response is { StatusCode: >= 200 and < 300 })
                    {
                        failures = 0;
                        _registered = true;
                        RegistrationSuccessful?.Invoke(_aor, response);
                        var granted = GrantedExpiry(response);
                        wait = Math.Max(granted - 5, granted / 2.0);
                    }
                    else if (response != null)
                    {
                        RegistrationFailed?.Invoke(_aor, response, $"{response.StatusCode} {response.ReasonPhrase}");
                        if (_exitOnUnequivocalFailure) return;
                        wait = _retryIntervalSeconds;
                    }
                    else if (++failures >= _maxAttempts)
                    {
                        RegistrationFailed?.Invoke(_aor, null, "El registrador no responde.");
                        return;
                    }
                    else
                    {
                        RegistrationTemporaryFailure?.Invoke(_aor, null, "Sin respuesta del registrador, se reintentará.");
                        wait = _retryIntervalSeconds;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    RegistrationFailed?.Invoke(_aor, null, ex.Message);
                    return;
                }
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(wait), _cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        private async Task<SIPResponse?> RegisterAsync(int expires)
        {
            var registrar = SIPURI.ParseSIPURIRelaxed(_registrarHost);
            var destination = _outboundProxy ?? await SIPDns.ResolveAsync(registrar, false, CancellationToken.None)
                ?? throw new InvalidOperationException($"No se pudo resolver el registrador {_registrarHost}.");
            var local = _transport.LocalEndPointFor(destination);
            var contact = _contact == null ? new SIPURI(null, local.ToString(), null)
                : _contact.Host.StartsWith(IPAddress.Any.ToString()) ? new SIPURI(_contact.User, local.ToString(), _contact.Parameters) : _contact;

            SIPResponse? response = null;
            string? authorization = null;
            for (var attempt = 0; attempt < 2; attempt++)
            {
                var register = new SIPRequest(SIPMethodsEnum.REGISTER, new SIPURI(null, registrar.Host, null));
                register.Header["Via"] = _transport.NewVia(destination);
                register.Header["Max-Forwards"] = "70";
                register.Header["From"] = $"<{_aor}>;tag={_fromTag}";
                register.Header["To"] = $"<{_aor}>";
                register.Header["Call-ID"] = _callId;
                register.Header["CSeq"] = $"{Interlocked.Increment(ref _cseq)} REGISTER";
                register.Header["Contact"] = _contactSent = $"<{contact}>";
                register.Header["Expires"] = expires.ToString();
                if (authorization != null)
                    register.Header[response!.StatusCode == 407 ? "Proxy-Authorization" : "Authorization"] = authorization;
                response = await _transport.RequestAsync(destination, register, TimeSpan.FromSeconds(_attemptTimeoutSeconds));
                var challenge = response?.Header["WWW-Authenticate"] ?? response?.Header["Proxy-Authenticate"];
                if (response is not { StatusCode: 401 or 407 } || challenge == null) break;
                authorization = Digest.Authorization(challenge, _authUsername, _password, "REGISTER", register.URI.ToString());
            }
            return response;
        }

        /// <summary>The expiry the registrar granted: our Contact's expires parameter, else the Expires header, else the one asked for.</summary>
        private int GrantedExpiry(SIPResponse response)
        {
            var contacts = response.Header.Lines.Where(l => l.Key.Equals("Contact", StringComparison.OrdinalIgnoreCase))
                .SelectMany(l => l.Value.Split(',')).ToList();
            var ours = contacts.FirstOrDefault(c => c.Contains(_contactSent, StringComparison.OrdinalIgnoreCase)) ?? contacts.FirstOrDefault();
            var expires = Regex.Match(ours ?? "", @";\s*expires\s*=\s*(\d+)", RegexOptions.IgnoreCase);
            return int.TryParse(expires.Success ? expires.Groups[1].Value : response.Header["Expires"], out var granted) && granted > 0 ? granted : _expiry;
        }
    }

    /// <summary>HTTP digest (RFC 2617, MD5) as SIP uses it.</summary>
    internal static class Digest
    {
        public static string Authorization(string challenge, string username, string password, string method, string uri)
        {
            var fields = challenge.Substring(challenge.IndexOf(' ') + 1).Split(',')
                .Select(p => p.Split('=', 2))
                .Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim().Trim('"'));
            var realm = fields.GetValueOrDefault("realm", "");
            var nonce = fields.GetValueOrDefault("nonce", "");
            var ha1 = Md5($"{username}:{realm}:{password}");
            var ha2 = Md5($"{method}:{uri}");
            var header = $"Digest username=\"{username}\",realm=\"{realm}\",nonce=\"{nonce}\",uri=\"{uri}\",algorithm=MD5";
            if (fields.TryGetValue("qop", out var qop) && qop.Split(',').Any(q => q.Trim() == "auth"))
            {
                var cnonce = SIPTransport.NewId();
                header += $",response=\"{Md5($"{ha1}:{nonce}:00000001:{cnonce}:auth:{ha2}")}\",qop=auth,nc=00000001,cnonce=\"{cnonce}\"";
            }
            else
            {
                header += $",response=\"{Md5($"{ha1}:{nonce}:{ha2}")}\"";
            }
            return fields.TryGetValue("opaque", out var opaque) ? header + $",opaque=\"{opaque}\"" : header;
        }

        private static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
