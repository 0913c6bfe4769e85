namespace NorraTor.Core.Models;

/// <summary>Transporte SIP; el orden coincide con el desplegable de Ajustes.</summary>
public enum SipTransportProtocol
{
    UDP,
    TCP,
    TLS
}
