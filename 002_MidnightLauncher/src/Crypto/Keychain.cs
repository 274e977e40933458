using System.Security.Cryptography;
using System.Text;
using Midnight.Launcher.Accounts;

namespace Midnight.Launcher.Crypto;

/// <summary>
/// Seals data for this user off Windows: a key kept in the system keyring (macOS Keychain, libsecret on Linux),
/// mixed with an identity, encrypts and signs the data. Every failure is a <see cref="CryptographicException"/>.
/// </summary>
public static class Keychain
{
    private static byte[] KeyFor(byte[] identity)
    {
        byte[] vault = OperatingSystem.IsMacOS() ? MacVaultKey.Get()
            : OperatingSystem.IsLinux() ? LinuxVaultKey.Get()
            : throw new CryptographicException("No system keyring on this platform.");
        return HMACSHA256.HashData(vault, identity);
    }

    public static byte[] Seal(byte[] data, byte[] identity) => SnapshotCipher.Protect(data, KeyFor(identity));

    public static byte[] Open(byte[] data, byte[] identity) => SnapshotCipher.Unprotect(data, KeyFor(identity));
}

/// <summary>Bytes that stay the same for this user on this machine.</summary>
public static class UserIdentity
{
    public static byte[] Profile() => Encoding.UTF8.GetBytes(Environment.UserName + "\n" +
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
}

/// <summary>Bytes that stay the same for this machine and user: the system's machine id where it has one.</summary>
public static class MachineIdentity
{
    public static byte[] Identity()
    {
        string machine = Environment.MachineName;
        foreach (var file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                if (File.Exists(file) && File.ReadAllText(file).Trim() is { Length: > 0 } id) { machine = id; break; }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return Encoding.UTF8.GetBytes(machine + "\n" + Environment.UserName);
    }
}
