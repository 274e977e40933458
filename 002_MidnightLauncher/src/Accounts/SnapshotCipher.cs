using System.Security.Cryptography;

namespace Midnight.Launcher.Accounts;

/// <summary>Encrypts a snapshot's JSON against the machine it was taken on, and back.</summary>
internal static class SnapshotCipher
{
    /// <summary>
    /// These three bytes mark the format. Unprotect rejects any blob that does not start with them.
    /// </summary>
    private static readonly byte[] Tag = "MK1"u8.ToArray();

    /// <summary>Encrypts and signs with keys derived from <paramref name="machine"/>: tag, IV, ciphertext, then the HMAC of all three.</summary>
    internal static byte[] Protect(byte[] plain, byte[] machine)
    {
        (byte[] key, byte[] mac) = Keys(machine);
        byte[] iv, ciphertext;
        using (Aes aes = Aes.Create())
        {
            aes.Key = key;
            iv = RandomNumberGenerator.GetBytes(16);
            ciphertext = aes.EncryptCbc(plain, iv, PaddingMode.PKCS7);
        }

        // The layout is 3 tag bytes, a 16-byte IV, the ciphertext, then a 32-byte HMAC. A blob is
        // never shorter than 51 bytes.
        byte[] body = [.. Tag, .. iv, .. ciphertext];
        return [.. body, .. HMACSHA256.HashData(mac, body)];
    }

    /// <exception cref="CryptographicException">The blob lacks the tag, is too short, or its signature does not match.</exception>
    internal static byte[] Unprotect(byte[] blob, byte[] machine)
    {
        // The 51-byte minimum is checked first, so the slices below cannot run out of range.
        if (blob.Length < Tag.Length + 16 + 32 || !blob.AsSpan(0, Tag.Length).SequenceEqual(Tag))
            throw new CryptographicException("Unrecognised protected data");
        (byte[] key, byte[] mac) = Keys(machine);
        Span<byte> body = blob.AsSpan(0, blob.Length - 32);
        // The signature over tag, IV and ciphertext is checked in fixed time before anything is
        // decrypted. A wrong machine value fails here.
        if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(mac, body), blob.AsSpan(blob.Length - 32)))
            throw new CryptographicException("Signature mismatch");
        using Aes aes = Aes.Create();
        aes.Key = key;
        return aes.DecryptCbc(body[(Tag.Length + 16)..], body.Slice(Tag.Length, 16), PaddingMode.PKCS7);
    }

    /// <summary>
    /// One machine value yields two separate keys through different labels, so the encryption key
    /// is never used for signing.
    /// </summary>
    private static (byte[] key, byte[] mac) Keys(byte[] machine) =>
        (HMACSHA256.HashData(machine, "encrypt"u8), HMACSHA256.HashData(machine, "authenticate"u8));
}
