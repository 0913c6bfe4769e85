namespace NorraTor.Core.Models;

public class Contact
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Number { get; set; }

    /// <summary>Proveeniente del cliente interno o de Dynamics 365.</summary>
    public ContactSource Source { get; set; }
}
