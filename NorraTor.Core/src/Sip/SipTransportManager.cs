using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraTor.Core.Models;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace NorraTor.Core.Sip;

/// <summary>
/// Administra el ciclo de vida del transporte SIP compartido (canales UDP/TCP/TLS).
/// Se inicia una sola vez y sirve tanto para registro como para llamadas.
/// </summary>
public class SipTransportManager : IDisposable
{
    private static readonly ILogger Logger = SIPSorcery.LogFactory.CreateLogger<SipTransportManager>();

    private bool _initialised;

    public SIPTransport SIPTransport { get; private set; } = null!;

    /// <summary>
    /// Evento que decide si una INVITE entrante se maneja (true) o se rechaza (false).
    /// </summary>
    public event Func<SIPRequest, bool>? IncomingCall;

    public Task InitialiseAsync(AccountSettings settings)
    {
        if (_initialised) return Task.CompletedTask;
        _initialised = true;

        return Task.Run(() =>
        {
            SIPTransport = new SIPTransport();

            var endpoint = new IPEndPoint(IPAddress.Any, settings.LocalSipPort);

            try
            {
                switch (settings.Transport)
                {
                    case SipTransportProtocol.TCP:
                        SIPTransport.AddSIPChannel(new SIPTCPChannel(endpoint, false));
                        break;
                    case SipTransportProtocol.TLS:
                        SIPTransport.AddSIPChannel(new SIPTLSChannel(endpoint, false));
                        break;
                    case SipTransportProtocol.UDP:
                    default:
                        SIPTransport.AddSIPChannel(new SIPUDPChannel(endpoint, false));
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "No se pudo enlazar al puerto {Port}, se usará uno aleatorio.", settings.LocalSipPort);
                SIPTransport.AddSIPChannel(new SIPUDPChannel(new IPEndPoint(IPAddress.Any, 0), false));
            }

            // Hook único para todas las peticiones SIP entrantes del transporte.
            SIPTransport.SIPTransportRequestReceived += OnRequestReceived;
        });
    }

    private Task OnRequestReceived(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest)
    {
        // Ignoramos peticiones de diálogo ya establecidas (esas las gestiona cada User Agent por separado).
        if (sipRequest.Header.From?.FromTag != null && sipRequest.Header.To?.ToTag != null)
            return Task.CompletedTask;

        if (sipRequest.Method == SIPMethodsEnum.INVITE)
        {
            if (!(IncomingCall?.Invoke(sipRequest) ?? false))
            {
                // Nadie ha aceptado la llamada, así que se responde 486 Busy Here.
                var transaction = new UASInviteTransaction(SIPTransport, sipRequest, null, false);
                var busyResponse = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.BusyHere, null);
                transaction.SendFinalResponse(busyResponse);
            }
        }
        else if (sipRequest.Method == SIPMethodsEnum.OPTIONS)
        {
            var resp = SIPResponse.GetResponse(sipRequest, SIPResponseStatusCodesEnum.Ok, null);
            return SIPTransport.SendResponseAsync(resp);
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        SIPTransport?.Shutdown();
    }
}
