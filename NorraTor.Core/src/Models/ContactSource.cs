namespace NorraTor.Core.Models;

/// <summary>Agenda de la que procede un contacto.</summary>
public enum ContactSource
{
    Vpbx,
    Dynamics,
    Outlook
}
