/*
 * Holds a contacts lookup result: a sign-in flag plus contacts, empty by default.
 */
using System.Collections.Generic;
using NorraTor.Core.Models;

namespace NorraTor.Core.Dynamics;

public class DynamicsContactsResult
{
    public bool NeedsSignIn { get; init; }
    public List<Contact> Contacts { get; init; } = new();
}
