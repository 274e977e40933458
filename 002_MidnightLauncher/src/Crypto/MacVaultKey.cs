using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Midnight.Launcher.Net;

namespace Midnight.Launcher.Crypto;

// The account tokens' key, held by the user's login keychain through the classic Keychain
// Services calls. A key is made and stored only when the keychain has none; any other
// refusal is reported to the caller as a CryptographicException.
[SupportedOSPlatform("macos")]
internal static class MacVaultKey
{
    /// <summary>
    /// Absolute framework paths, since these system frameworks are not found by a plain library
    /// name.
    /// </summary>
    private const string framework = "/System/Library/Frameworks/Security.framework/Security";
    private const string coreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>
    /// The only status treated as "no key yet". Every other non-zero status is a refusal.
    /// </summary>
    private const int errSecItemNotFound = -25300;

    // The service and account names together identify the keychain item.
    private static readonly byte[] service = Encoding.UTF8.GetBytes(Sanitizer.KeyringService);
    private static readonly byte[] account = Encoding.UTF8.GetBytes(Sanitizer.KeyringAccount);

    private static byte[]? cached;

    public static byte[] Get()
    {
        if (cached != null)
            return cached;

        // A Zero keychain searches the user's default keychain list. The out buffer and item
        // belong to the caller until freed below.
        var status = SecKeychainFindGenericPassword(IntPtr.Zero, (uint)service.Length, service, (uint)account.Length, account,
            out var length, out var data, out var item);

        if (status == 0)
        {
            try
            {
                // Copied into a managed array before the keychain buffer is freed in the finally
                // block.
                var key = new byte[(int)length];
                Marshal.Copy(data, key, 0, (int)length);

                // A wrong length falls through the finally block to the throw below, so the buffer
                // is freed either way.
                if (key.Length == 32)
                    return cached = key;
            }
            finally
            {
                // The caller frees the password buffer and releases the item.
                SecKeychainItemFreeContent(IntPtr.Zero, data);

                if (item != IntPtr.Zero)
                    CFRelease(item);
            }

            // A corrupted item must not become a key; the caller decides how to recover.
            throw new CryptographicException("The stored account key has the wrong length.");
        }

        // Anything other than "no such item" is a refusal to read, maybe transient,
        // maybe permanent — generating a key here would replace a perfectly good one.
        if (status != errSecItemNotFound)
            throw new CryptographicException($"The keychain refused the request ({status}).");

        // Reached only on genuine "no such item" — a first run, or a keychain reset.
        var fresh = RandomNumberGenerator.GetBytes(32);
        // No item reference is requested, so there is nothing to release. On failure nothing is
        // cached and the next call tries again.
        var stored = SecKeychainAddGenericPassword(IntPtr.Zero, (uint)service.Length, service, (uint)account.Length, account,
            (uint)fresh.Length, fresh, IntPtr.Zero);

        return stored == 0
            ? cached = fresh
            : throw new CryptographicException($"The key could not be written to the keychain ({stored}).");
    }

    [DllImport(framework)]
    private static extern int SecKeychainFindGenericPassword(IntPtr keychain, uint serviceLength, byte[] serviceName, uint accountLength,
        byte[] accountName, out uint passwordLength, out IntPtr passwordData, out IntPtr itemRef);

    [DllImport(framework)]
    private static extern int SecKeychainAddGenericPassword(IntPtr keychain, uint serviceLength, byte[] serviceName, uint accountLength,
        byte[] accountName, uint passwordLength, byte[] passwordData, IntPtr itemOut);

    [DllImport(framework)]
    private static extern int SecKeychainItemFreeContent(IntPtr attrList, IntPtr data);

    [DllImport(coreFoundation)]
    private static extern void CFRelease(IntPtr cf);
}
