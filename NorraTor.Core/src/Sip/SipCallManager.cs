using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraTor.Core.Models;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace NorraTor.Core.Sip;

/// <summary>
/// Gestiona el ciclo de vida SIP: registro de la extensión, llamadas salientes y entrantes,
/// mute, espera y transferencia ciega/consultiva.
/// </summary>
public class SipCallManager
{
    private static readonly ILogger Logger = SIPSorcery.LogFactory.CreateLogger<SipCallManager>();

    private readonly SIPTransport _sipTransport;
    private readonly SIPUserAgent _userAgent;
    private readonly Func<IAudioEndPoint> _audioEndPointFactory;

    private SIPRegistrationUserAgent? _registrationAgent;
    private SIPServerUserAgent? _pendingIncomingCall;
    private IAudioEndPoint? _audioEndPoint;
    private SIPSorcery.Media.VoIPMediaSession? _mediaSession;
    private AccountSettings _settings = null!;

    private SIPUserAgent? _consultUserAgent;
    private IAudioEndPoint? _consultAudioEndPoint;
    private SIPSorcery.Media.VoIPMediaSession? _consultMediaSession;

    /// <summary>Gets the SIP Call-ID of the current dialogue, or null if none.</summary>
    public string? CurrentSipCallId => _userAgent.Dialogue?.CallId;

    private CancellationTokenSource _cts = new();

    // Segundos máximos para completar cualquier paso de transferencia antes de tirar atrás.
    private const int TRANSFER_TIMEOUT_SECONDS = 10;

    /// <summary>Timeout for attended transfer (wait for Refer-NOTIFY before declaring failure).</summary>
    private const int ATTENDED_TRANSFER_TIMEOUT_SECONDS = 10;

    /// <summary>Mensaje de estado que se debe mostrar al usuario.</summary>
    public event Action<string>? StatusMessage;

    /// <summary>Se dispara cuando el registro SIP se completa correctamente.</summary>
    public event Action? RegistrationSucceeded;

    /// <summary>Se dispara cuando el registro SIP falla.</summary>
    public event Action<string>? RegistrationFailed;

    /// <summary>Se dispara cuando hay una llamada entrante pendiente (remote, number).</summary>
    public event Action<string, string>? IncomingCallReceived;

    /// <summary>Se dispara cuando el originador cancela la llamada antes de que el usuario pueda contestar.</summary>
    public event Action? IncomingCallCancelled;

    /// <summary>Se dispara cuando la llamada está activa.</summary>
    public event Action? CallAnswered;

    /// <summary>Se dispara cuando la llamada se ha colgado.</summary>
    public event Action? CallEnded;

    /// <summary>Se dispara cuando la otra parte pone la llamada en espera.</summary>
    public event Action? RemotePutOnHold;

    /// <summary>Se dispara cuando la otra parte quita la espera.</summary>
    public event Action? RemoteTookOffHold;

    // ── Consulta (consultative) transfer events ──────────────────────────────

    /// <summary>Emitted while a consultative transfer is in progress.</summary>
    public event Action<string>? ConsultStatusMessage;

    /// <summary>Emitted when the consultative destination answers.</summary>
    public event Action? ConsultCallAnswered;

    /// <summary>Emitted when the consultative destination leg is released.</summary>
    public event Action? ConsultCallEnded;

    /// <summary>Gets whether registration with the SIP server has succeeded.</summary>
    public bool IsRegistered { get; private set; }

    /// <summary>Gets whether there is an active call.</summary>
    public bool IsCallActive => _userAgent.IsCallActive;

    /// <summary>Gets whether this side has put the current call on hold (the far end's hold comes through RemotePutOnHold).</summary>
    public bool IsOnHold => _userAgent.IsOnLocalHold;

    /// <summary>Gets whether there is an incoming call pending answer.</summary>
    public bool HasPendingIncomingCall => _pendingIncomingCall != null;

    /// <summary>Gets whether the microphone is muted.</summary>
    public bool IsMuted { get; private set; }

    /// <summary>Gets whether a consultative transfer leg is in progress.</summary>
    public bool IsConsulting => _consultUserAgent != null;

    /// <summary>Gets whether the consultative leg is currently connected.</summary>
    public bool IsConsultCallActive => _consultUserAgent?.IsCallActive ?? false;

    public SipCallManager(SIPTransport sipTransport, Func<IAudioEndPoint> audioEndPointFactory)
    {
        _sipTransport = sipTransport;
        _audioEndPointFactory = audioEndPointFactory;

        _userAgent = new SIPUserAgent(_sipTransport, null);

        _userAgent.ClientCallTrying += (uac, resp) => StatusMessage?.Invoke($"Llamando... ({resp.StatusCode} {resp.ReasonPhrase})");
        _userAgent.ClientCallRinging += (uac, resp) => StatusMessage?.Invoke("Sonando...");
        _userAgent.ClientCallAnswered += (uac, resp) => CallAnswered?.Invoke();
        _userAgent.ClientCallFailed += (uac, err, resp) =>
        {
            StatusMessage?.Invoke($"Llamada fallida: {err}");
            CallEnded?.Invoke();
        };
        _userAgent.OnCallHungup += _ => CallEnded?.Invoke();

        _userAgent.ServerCallCancelled += (uas, cancelRequest) =>
        {
            _pendingIncomingCall = null;
            IncomingCallCancelled?.Invoke();
        };

        _userAgent.RemotePutOnHold += () => RemotePutOnHold?.Invoke();
        _userAgent.RemoteTookOffHold += () => RemoteTookOffHold?.Invoke();

        _userAgent.OnTransferNotify += (sipFrag) =>
        {
            // Algunos proxies añaden una dirección de escucha con sufijos distintos a la plantilla default,
            // así que en vez de comparar la cadena completa vale con detectar el código de estado.
            if (sipFrag?.Contains("SIP/2.0 200") == true)
            {
                // El destino respondió después de la transferencia, por lo que este lado se cuelga.
                Hangup();
            }
            else if (sipFrag?.Contains("SIP/2.0 1") != true)
            {
                StatusMessage?.Invoke("La transferencia no se pudo completar.");
            }
        };
    }

    /// <summary>
    /// Inicia el registro de la extensión contra el registrador SIP.
    /// </summary>
    public void StartRegistration(AccountSettings settings)
    {
        _settings = settings;
        StopRegistration();

        try
        {
            // Si hay un proxy configurado, se pasa un SIPEndPoint explícito de salida al agente de registro
            // en lugar de dejar que el destino se resuelva a partir del servidor SIP.
            SIPEndPoint? resolvedEndPoint = !string.IsNullOrWhiteSpace(settings.SipProxy)
                ? SIPEndPoint.TryParse(settings.SipProxy)
                : null;

            if (resolvedEndPoint != null)
            {
                var sipURI = new SIPURI(settings.Username, settings.Domain, null);
                var contactURI = new SIPURI(settings.Username, IPAddress.Any.ToString(), null);
                _registrationAgent = new SIPRegistrationUserAgent(
                    _sipTransport,
                    resolvedEndPoint,
                    sipURI,
                    settings.Username,
                    settings.Password,
                    settings.Domain,
                    settings.SipServer,
                    contactURI,
                    settings.RegistrationRefreshSeconds,
                    null,
                    60,
                    300,
                    3,
                    true);
            }
            else
            {
                _registrationAgent = new SIPRegistrationUserAgent(
                    _sipTransport,
                    settings.Username,
                    settings.Password,
                    settings.SipServer,
                    settings.RegistrationRefreshSeconds,
                    60,
                    300,
                    3,
                    true,
                    true);
            }

            _registrationAgent.RegistrationSuccessful += (uri, resp) =>
            {
                IsRegistered = true;
                RegistrationSucceeded?.Invoke();
            };
            _registrationAgent.RegistrationFailed += (uri, resp, err) =>
            {
                IsRegistered = false;
                RegistrationFailed?.Invoke(err);
            };
            _registrationAgent.RegistrationTemporaryFailure += (uri, resp, msg) =>
                RegistrationFailed?.Invoke(msg);
            _registrationAgent.RegistrationRemoved += (uri, resp) =>
            {
                IsRegistered = false;
                RegistrationFailed?.Invoke("El registro se ha eliminado.");
            };

            _registrationAgent.Start();
        }
        catch (Exception ex)
        {
            RegistrationFailed?.Invoke(ex.Message);
        }
    }

    public void StopRegistration()
    {
        if (_registrationAgent != null)
        {
            _registrationAgent.Stop(true);
            _registrationAgent = null;
            IsRegistered = false;
        }
    }

    private (SIPURI callUri, string fromHeader, string? routeSet) BuildOutboundCallParts(string destinationNumber)
    {
        var effectiveDestination = destinationNumber;
        if (!string.IsNullOrWhiteSpace(_settings.DialingPrefix) && !destinationNumber.Contains('@'))
        {
            effectiveDestination = _settings.DialingPrefix + destinationNumber;
        }

        var callUri = destinationNumber.Contains('@')
            ? SIPURI.ParseSIPURIRelaxed(effectiveDestination)
            : SIPURI.ParseSIPURIRelaxed($"{effectiveDestination}@{_settings.SipServer}");

        var fromUser = _settings.HideCallerId
            ? new SIPFromHeader("Anonymous", SIPURI.ParseSIPURI("sip:anonymous@anonymous.invalid"), null)
            : new SIPFromHeader(string.IsNullOrWhiteSpace(_settings.DisplayName) ? _settings.Username : _settings.DisplayName, new SIPURI(_settings.Username, _settings.Domain, null), null);
        var fromHeader = fromUser.ToString();

        string? routeSet = null;
        if (!string.IsNullOrWhiteSpace(_settings.SipProxy))
        {
            routeSet = $"<sip:{_settings.SipProxy};lr>";
        }

        return (callUri, fromHeader, routeSet);
    }

    /// <summary>
    /// Realiza una llamada saliente al número indicado.
    /// </summary>
    public async Task CallAsync(string destinationNumber)
    {
        if (string.IsNullOrWhiteSpace(destinationNumber))
        {
            StatusMessage?.Invoke("Introduce un número antes de llamar.");
            return;
        }

        var (callUri, fromHeader, routeSet) = BuildOutboundCallParts(destinationNumber);

        StatusMessage?.Invoke($"Iniciando llamada a {callUri}...");

        var destinationEndpoint = await SIPDns.ResolveAsync(callUri, false, _cts.Token);
        if (destinationEndpoint == null)
        {
            StatusMessage?.Invoke($"No se pudo resolver el destino {callUri}.");
            CallEnded?.Invoke();
            return;
        }

        var descriptor = new SIPCallDescriptor(
            _settings.Username,
            _settings.Password,
            callUri.ToString(),
            fromHeader,
            null,
            routeSet,
            null,
            null,
            SIPCallDirection.Out,
            "application/sdp",
            null,
            TryParsePublicAddress());

        _mediaSession = CreateMediaSession();
        await _userAgent.InitiateCallAsync(descriptor, _mediaSession);
    }

    /// <summary>
    /// Cancela la llamada saliente en curso.
    /// </summary>
    public void CancelOutgoingCall()
    {
        _userAgent.Cancel();
    }

    /// <summary>
    /// Registra la petición de llamada entrante como pendiente de contestar.
    /// </summary>
    public void NotifyIncomingCall(SIPRequest sipRequest)
    {
        _pendingIncomingCall = _userAgent.AcceptCall(sipRequest);
        var remote = sipRequest.Header.From?.FromURI?.User ?? "Desconocido";
        var name = sipRequest.Header.From?.FromName ?? remote;
        IncomingCallReceived?.Invoke(remote, name);
    }

    /// <summary>
    /// Contesta la llamada entrante pendiente.
    /// </summary>
    public async Task<bool> AnswerAsync()
    {
        if (_pendingIncomingCall == null)
        {
            StatusMessage?.Invoke("No hay ninguna llamada entrante pendiente.");
            return false;
        }

        _mediaSession = CreateMediaSession();
        var uas = _pendingIncomingCall;
        _pendingIncomingCall = null;

        return await _userAgent.Answer(uas, _mediaSession);
    }

    /// <summary>
    /// Rechaza la llamada entrante y la cuelga.
    /// </summary>
    public void RejectIncomingCall()
    {
        _pendingIncomingCall?.Reject(SIPResponseStatusCodesEnum.BusyHere, null);
        _pendingIncomingCall = null;
    }

    public void Hangup()
    {
        if (_userAgent.IsCallActive)
        {
            _userAgent.Hangup();
        }
        CallEnded?.Invoke();
    }

    /// <summary>
    /// Pone o quita la espera de la llamada actual.
    /// </summary>
    public async Task ToggleHoldAsync()
    {
        if (IsOnHold)
        {
            await _mediaSession!.TakeOffHold();
            _userAgent.TakeOffHold();
        }
        else
        {
            await _mediaSession!.PutOnHold();
            _userAgent.PutOnHold();
        }
    }

    /// <summary>
    /// Pone o quita el mute del audio local de la llamada.
    /// </summary>
    public void ToggleMute()
    {
        if (_audioEndPoint == null) return;

        if (IsMuted)
        {
            _audioEndPoint.ResumeAudio();
            IsMuted = false;
        }
        else
        {
            _audioEndPoint.PauseAudio();
            IsMuted = true;
        }
    }

    /// <summary>
    /// Transfiere sin consultar (ciega) a un destino SIP/número.
    /// </summary>
    public Task<bool> BlindTransferAsync(string destination)
    {
        var destinationUri = destination.Contains('@')
            ? SIPURI.TryParse(destination, out var parsed) ? parsed : null
            : SIPURI.TryParse($"{destination}@{_settings.SipServer}", out var parsedFull) ? parsedFull : null;

        if (destinationUri == null)
        {
            StatusMessage?.Invoke("Destino de transferencia no válido.");
            return Task.FromResult(false);
        }

        return _userAgent.BlindTransfer(
            destinationUri,
            TimeSpan.FromSeconds(TRANSFER_TIMEOUT_SECONDS),
            _cts.Token,
            null,
            null,
            null);
    }

    /// <summary>
    /// Inicia una llamada adicional hacia el destino de la transferencia; poner la primera en espera
    /// es necesario porque el media de la llamada original se comparte mientras se llama al nuevo destino.
    /// </summary>
    public async Task StartAttendedTransferAsync(string destinationNumber)
    {
        if (!_userAgent.IsCallActive || string.IsNullOrWhiteSpace(destinationNumber))
        {
            return;
        }

        if (!IsOnHold)
        {
            await _mediaSession!.PutOnHold();
            _userAgent.PutOnHold();
        }

        _consultUserAgent = new SIPUserAgent(_sipTransport, null);
        _consultUserAgent.ClientCallTrying += (uac, resp) => ConsultStatusMessage?.Invoke($"Llamando... ({resp.StatusCode} {resp.ReasonPhrase})");
        _consultUserAgent.ClientCallRinging += (uac, resp) => ConsultStatusMessage?.Invoke("Sonando...");
        _consultUserAgent.ClientCallAnswered += (uac, resp) => ConsultCallAnswered?.Invoke();
        _consultUserAgent.ClientCallFailed += (uac, err, resp) =>
        {
            ConsultStatusMessage?.Invoke($"No se pudo contactar: {err}");
            ConsultCallEnded?.Invoke();
        };
        _consultUserAgent.OnCallHungup += _ => ConsultCallEnded?.Invoke();

        var (callUri, fromHeader, routeSet) = BuildOutboundCallParts(destinationNumber);
        ConsultStatusMessage?.Invoke($"Llamando a {callUri}...");
        var destinationEndpoint = await SIPDns.ResolveAsync(callUri, false, _cts.Token);
        if (destinationEndpoint == null)
        {
            ConsultStatusMessage?.Invoke($"No se pudo resolver el destino {callUri}.");
            CleanupConsultAgent();
            ConsultCallEnded?.Invoke();
            return;
        }
        var descriptor = new SIPCallDescriptor(
            _settings.Username,
            _settings.Password,
            callUri.ToString(),
            fromHeader,
            null,
            routeSet,
            null,
            null,
            SIPCallDirection.Out,
            "application/sdp",
            null,
            TryParsePublicAddress());

        _consultMediaSession = CreateConsultMediaSession();
        await _consultUserAgent.InitiateCallAsync(descriptor, _consultMediaSession);
    }

    /// <summary>
    /// Ejecuta la transferencia consultiva una vez que la llamada de consulta está activa.
    /// </summary>
    public async Task<bool> CompleteAttendedTransferAsync()
    {
        if (_consultUserAgent?.Dialogue == null)
        {
            StatusMessage?.Invoke("No hay ninguna llamada de consulta activa para transferir.");
            return false;
        }

        bool success;
        try
        {
            success = await _userAgent.AttendedTransfer(
            _consultUserAgent.Dialogue,
            TimeSpan.FromSeconds(ATTENDED_TRANSFER_TIMEOUT_SECONDS),
            _cts.Token,
            null,
            null,
            null);
        }
        catch (Exception ex)
        {
            StatusMessage?.Invoke($"No se pudo completar la transferencia: {ex.Message}");
            success = false;
        }

        if (success)
        {
            CleanupConsultAgent();
            CallEnded?.Invoke();
        }

        return success;
    }

    /// <summary>
    /// Cancela la transferencia consultiva y deja la llamada original en la conversación.
    /// </summary>
    public async Task CancelAttendedTransferAsync()
    {
        if (_consultUserAgent != null)
        {
            if (_consultUserAgent.IsCallActive)
            {
                _consultUserAgent.Hangup();
            }
            else
            {
                _consultUserAgent.Cancel();
            }
        }

        CleanupConsultAgent();

        if (IsOnHold)
        {
            await _mediaSession!.TakeOffHold();
            _userAgent.TakeOffHold();
        }
    }

    private void CleanupConsultAgent()
    {
        _consultUserAgent = null;
        _consultMediaSession = null;
        _consultAudioEndPoint = null;
    }

    public Task SendDtmfAsync(byte tone) => _userAgent.SendDtmf(tone);

    public void Shutdown()
    {
        StopRegistration();
        if (_consultUserAgent is { IsCallActive: true })
        {
            _consultUserAgent.Hangup();
        }
        if (_userAgent.IsCallActive)
        {
            _userAgent.Hangup();
        }
    }

    private SIPSorcery.Media.VoIPMediaSession CreateMediaSession()
    {
        _audioEndPoint = _audioEndPointFactory();
        IsMuted = false;
        var mediaSession = new SIPSorcery.Media.VoIPMediaSession(new MediaEndPoints
        {
            AudioSink = _audioEndPoint,
            AudioSource = _audioEndPoint
        });
        // El media solo se acepta desde el extremo negociado en el SDP.
        mediaSession.AcceptRtpFromAny = false;
        return mediaSession;
    }

    private SIPSorcery.Media.VoIPMediaSession CreateConsultMediaSession()
    {
        _consultAudioEndPoint = _audioEndPointFactory();
        var mediaSession = new SIPSorcery.Media.VoIPMediaSession(new MediaEndPoints
        {
            AudioSink = _consultAudioEndPoint,
            AudioSource = _consultAudioEndPoint
        });
        mediaSession.AcceptRtpFromAny = false;
        return mediaSession;
    }

    private IPAddress? TryParsePublicAddress()
    {
        if (string.IsNullOrWhiteSpace(_settings.PublicAddress)) return null;
        return IPAddress.TryParse(_settings.PublicAddress, out var address) ? address : null;
    }
}
