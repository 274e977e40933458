using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;

namespace Midnight.Launcher.Accounts;

/// <summary>A Minecraft sign-in has run out.</summary>
public sealed class SessionExpiredException(Account account) : Exception($"Your sign-in to {account.Name} has run out.")
{
    /// <summary>The account whose session is gone.</summary>
    public Account Account { get; } = account;
}
