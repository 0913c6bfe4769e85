namespace NorraTor.Core.Dynamics;

/// <summary>
/// Datos de la aplicación registrada en Entra ID para leer los contactos de Dynamics 365 y Outlook.
/// </summary>
public class DynamicsSettings
{
    public string OrgUrl { get; set; } = "";
    public string TenantId { get; set; } = "";
    public string ClientId { get; set; } = "";

    /// <summary>Guarda la sesión de Microsoft 365 cifrada en disco entre arranques.</summary>
    public bool RememberSession { get; set; }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(OrgUrl) && !string.IsNullOrWhiteSpace(TenantId) && !string.IsNullOrWhiteSpace(ClientId);
}
