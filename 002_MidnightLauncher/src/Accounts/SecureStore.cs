using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Midnight.Launcher;
using Midnight.Launcher.Crypto;

namespace Midnight.Launcher.Accounts;

/// <summary>Local secret storage, bound to the current user. Windows: DPAPI. macOS and Linux:
/// a sealed blob, bound to the user profile or the machine identity.</summary>
public static class SecureStore
{
    // The platform binds these bytes; they only need to be stable.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(
        "midnight:accounts:v1:refresh-token");

    /// <summary>
    /// Encrypts the text for this user and writes it. On macOS and Linux a sealing failure surfaces
    /// as a LauncherException, not a CryptographicException, so callers see a message they can
    /// show.
    /// </summary>
    public static void Write(string path, string text)
    {
        var data = Encoding.UTF8.GetBytes(text);
        if (OperatingSystem.IsWindows())
            data = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
        else if (OperatingSystem.IsMacOS())
            try { data = Keychain.Seal(data, UserIdentity.Profile()); }
            catch (CryptographicException) { throw new LauncherException(Text.Account.KeychainUnavailable); }
        else if (OperatingSystem.IsLinux())
            try { data = Keychain.Seal(data, MachineIdentity.Identity()); }
            catch (CryptographicException) { throw new LauncherException(Text.Account.KeyringUnavailable); }
        // Written before the mode change, so the file exists when its permissions are narrowed to
        // owner read and write.
        Json.WriteAtomically(path, data);
        // Data Protection needs no file guard: only this user's profile can open it.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    /// <summary>
    /// Null both when the file is absent and when it cannot be decrypted, so callers treat either
    /// as signed out.
    /// </summary>
    public static string? Read(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var data = File.ReadAllBytes(path);
            // Each platform opens with the same binding it sealed with; a file sealed on one
            // platform or for another identity fails here and reads as null.
            if (OperatingSystem.IsWindows())
                data = ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
            else if (OperatingSystem.IsMacOS())
                data = Keychain.Open(data, UserIdentity.Profile());
            else if (OperatingSystem.IsLinux())
                data = Keychain.Open(data, MachineIdentity.Identity());
            // Decoded as UTF-8 to mirror the encoding in Write.
            return Encoding.UTF8.GetString(data);
        }
        // Unreadable (another user's file, a corrupt blob): treat as not signed in rather than
        // crashing the launcher over it.
        catch (CryptographicException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (IOException) { return null; }
    }
}
