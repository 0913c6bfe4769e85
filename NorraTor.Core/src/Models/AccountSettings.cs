using System;
using System.Text.Json;
using NorraTor.Core.Dynamics;

namespace NorraTor.Core.Models;

/// <summary>
/// Configuración del proxy SIP y de la integración con el backend/Dynamics.
/// </summary>
public class AccountSettings
{
    /// <summary>
    /// Nombre con el que se muestra la cuenta en el encabezado.
    /// </summary>
    public string AccountName { get; set; } = "Mi extensión";

    /// <summary>
    /// Dirección del servidor SIP, por ejemplo: 192.168.1.139:5060 o pbx.tuempresa.com:5061
    /// </summary>
    public string SipServer { get; set; } = "";

    /// <summary>
    /// Servidor proxy de salida (outbound proxy). En redes locales suele coincidir con SipServer.
    /// </summary>
    public string SipProxy { get; set; } = "";

    /// <summary>
    /// Nombre de usuario / extensión, por ejemplo: 101
    /// </summary>
    public string Username { get; set; } = "";

    /// <summary>
    /// Contraseña asociada a la extensión SIP.
    /// </summary>
    public string Password { get; set; } = "";

    /// <summary>
    /// Dominio SIP (puede ser distinto del servidor, igual al que usas como dominio en 3CX o Asterisk).
    /// </summary>
    public string Domain { get; set; } = "";

    /// <summary>
    /// Nombre que se muestra en la cabecera SIP del identificador de llamada (sale de tu extensión).
    /// </summary>
    public string DisplayName { get; set; } = "";

    /// <summary>
    /// Plantilla opcional de URL para la ventana emergente de la llamada.
    /// </summary>
    public string ScreenPopUrlTemplate { get; set; } = "";

    /// <summary>
    /// Nombre del dispositivo que se muestra en Dynamics para indicar desde dónde se recibió la llamada.
    /// </summary>
    public string DeviceName { get; set; } = Environment.MachineName;

    /// <summary>
    /// <c>true</c> (por defecto <c>true</c>): el registro contra el servidor SIP se hace automáticamente sin
    /// preguntar la contraseña al abrir. Si lo desactivas, la app pedirá la contraseña al arrancar.
    /// </summary>
    public bool AutoLogin { get; set; } = true;

    /// <summary>
    /// Indica si están los datos mínimos de configuración (servidor, usuario y dominio).
    /// </summary>
    public bool HasMinimumConfig => !string.IsNullOrWhiteSpace(SipServer) && !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Domain);

    /// <summary>
    /// Número de voicemail o del operador del buzón. Algunos servidores (3CX) permiten usar una extensión dedicada.
    /// </summary>
    public string VoicemailNumber { get; set; } = "";

    /// <summary>
    /// Prefijo opcional añadido a todos los números salientes (por ejemplo: 9 para línea externa o 0 para portabilidad).
    /// </summary>
    public string DialingPrefix { get; set; } = "";

    /// <summary>
    /// Reglas del plan de marcación, por ejemplo: 9xxxxxxxxxx;0xxxxxxxxx;00xxxxxxxxxx
    /// </summary>
    public string DialPlan { get; set; } = "";

    /// <summary>
    /// Activa o desactiva el cifrado SRTP del audio (requiere servidor SIP preparado).
    /// </summary>
    public bool EncryptedMedia { get; set; }

    /// <summary>
    /// Dirección que anuncia la app para recibir el audio en modo P2P o detrás de NAT (por ejemplo: 192.168.1.139).
    /// Déjalo vacío si tu servidor 3CX/Yeastar ya maneja STUN o hay port forwarding correcto.
    /// </summary>
    public string PublicAddress { get; set; } = "";

    /// <summary>
    /// Servidor STUN opcional usado junto con PublicAddress, por ejemplo: stun.l.google.com:19302
    /// </summary>
    public string StunServer { get; set; } = "stun.l.google.com:19302";

    /// <summary>
    /// Puerto local SIP está bien dejar 5060 por defecto; si usas TLS suele ser 5061.
    /// </summary>
    public int LocalSipPort { get; set; } = 5060;

    /// <summary>
    /// Transporte SIP utilizado.
    /// </summary>
    public SipTransportProtocol Transport { get; set; }

    /// <summary>
    /// Tiempo en segundos entre intentos automáticos de registro SIP.
    /// </summary>
    public int RegistrationRefreshSeconds { get; set; } = 300;

    /// <summary>
    /// Oculta el número propio a los destinatarios (llamada anónima).
    /// </summary>
    public bool HideCallerId { get; set; }

    /// <summary>
    /// API key del backend.
    /// </summary>
    public string ApiKey { get; set; } = "";

    /// <summary>
    /// Autenticación en Dynamics 365 CRM usando OAuth (navegador) para ver y crear contactos desde la app.
    /// </summary>
    public DynamicsSettings Dynamics { get; set; } = new();

    /// <summary>
    /// Activa la ventana emergente (screen pop) de las llamadas.
    /// </summary>
    public bool ScreenPopEnabled { get; set; } = true;

    public AccountSettings Clone() => (AccountSettings)MemberwiseClone();
}
