using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Midnight.Launcher.Net;

namespace Midnight.Launcher.Crypto;

// The account tokens' key, held by GNOME Keyring / KWallet via libsecret. A key is made
// and stored on first use; when the keyring cannot be reached or refuses, the caller gets
// a CryptographicException rather than a key.
// libsecret rather than Secret Service over D-Bus: one library with a stable callable ABI.
[SupportedOSPlatform("linux")]
internal static class LinuxVaultKey
{
    private const string lso = "libsecret-1.so.0";
    private const string glib = "libglib-2.0.so.0";

    // The schema fixes what the entry is called; on top of it, an attribute makes this key
    // ours, so an install that moves to a different folder still finds it.
    private const string schemaName = "com.midnightlauncher.Key";
    private const string attribute = "midnight";
    private const string attributeValue = "accounts key";

    /// <summary>
    /// Once set, later calls never touch the keyring again for the rest of the process.
    /// </summary>
    private static byte[]? cached;

    public static byte[] Get()
    {
        if (cached != null)
            return cached;

        try
        {
            var stored = Lookup();
            if (stored != null)
            {
                var k = Convert.FromBase64String(stored);
                // A stored key of the wrong length is an error rather than a cue to make a new
                // one. Replacing it would leave the existing accounts file encrypted under a key
                // nobody holds.
                return k.Length == 32 ? cached = k : throw new CryptographicException("The stored account key has the wrong length.");
            }

            // Nothing stored: a first run, or an install that lost its keyring entry.
            // Make a key and store it.
            var fresh = RandomNumberGenerator.GetBytes(32);
            // Stored before it is cached: if storing throws, nothing is cached and the next call
            // tries again.
            Insert(Convert.ToBase64String(fresh));
            return cached = fresh;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or FormatException)
        {
            // FormatException from a stored value that is not valid Base64.
            throw new CryptographicException("The system keyring could not be reached.", ex);
        }
    }

    // Null when the attribute matches nothing, a CryptographicException when libsecret
    // itself refuses.
    private static string? Lookup()
    {
        using var ctx = new SecretContext();
        var error = IntPtr.Zero;
        // error must start as Zero. libsecret sets it only on failure, and Check runs before the
        // result is used.
        var status = secret_password_lookupv_sync(ctx.Schema, ctx.Attrs, IntPtr.Zero, ref error);
        Check(error);

        if (status == IntPtr.Zero)
            return null;
        try
        {
            // The string is copied into managed memory before the native buffer is released with
            // libsecret's own free.
            return Marshal.PtrToStringUTF8(status);
        }
        finally
        {
            secret_password_free(status);
        }
    }

    // A failure to store is reported rather than ignored, so no key is handed out that
    // the next run cannot find again.
    private static void Insert(string key)
    {
        using var ctx = new SecretContext();
        var error = IntPtr.Zero;
        // A null collection lets libsecret use the default collection.
        var stored = secret_password_storev_sync(ctx.Schema, ctx.Attrs, null, Sanitizer.KeyringLabel, key, IntPtr.Zero, ref error);
        Check(error);

        if (!stored)
            throw new CryptographicException("The key could not be written to the system keyring.");
    }

    // The error almost always describes the real failure, so its message goes into the
    // exception.
    private static void Check(IntPtr error)
    {
        if (error == IntPtr.Zero)
            return;
        // A GError holds a 32-bit domain and a 32-bit code followed by the message pointer, so the
        // message sits at offset 8. It is copied before the error is freed.
        var message = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(error, 8));
        g_error_free(error);
        throw new CryptographicException("The system keyring refused the request: " + message);
    }

    // libsecret's entry points are C varargs, which .NET cannot call directly. Passing the
    // attributes as a GHashTable moves the variadic part into a call with a fixed arity.
    private sealed class SecretContext : IDisposable
    {
        public readonly IntPtr Schema;
        public readonly IntPtr Attrs;

        // Outlives the hash tables — g_hash_table_insert borrows its key and value rather
        // than duplicating them.
        private readonly IntPtr key = Marshal.StringToCoTaskMemUTF8(attribute);
        private readonly IntPtr value = Marshal.StringToCoTaskMemUTF8(attributeValue);

        public SecretContext()
        {
            // g_direct_hash and g_direct_equal are passed as function pointers, so they are taken
            // as exports from the loaded glib.
            var glibLib = NativeLibrary.Load(glib);
            var table = g_hash_table_new(NativeLibrary.GetExport(glibLib, "g_direct_hash"), NativeLibrary.GetExport(glibLib, "g_direct_equal"));
            // The schema's one attribute, with type 0: a string attribute.
            g_hash_table_insert(table, key, IntPtr.Zero);
            Schema = secret_schema_newv(schemaName, 0, table);
            // secret_schema_newv has built the schema from the table, so the table is released
            // straight away.
            g_hash_table_unref(table);

            Attrs = g_hash_table_new(NativeLibrary.GetExport(glibLib, "g_direct_hash"), NativeLibrary.GetExport(glibLib, "g_direct_equal"));
            g_hash_table_insert(Attrs, key, value);
        }

        public void Dispose()
        {
            // The tables and schema are released before the strings they borrow are freed.
            g_hash_table_unref(Attrs);
            secret_schema_unref(Schema);

            Marshal.FreeCoTaskMem(key);
            Marshal.FreeCoTaskMem(value);
        }
    }

    [DllImport(lso, EntryPoint = "secret_schema_newv")]
    private static extern IntPtr secret_schema_newv([MarshalAs(UnmanagedType.LPUTF8Str)] string name, int flags, IntPtr attributes);

    [DllImport(lso, EntryPoint = "secret_schema_unref")]
    private static extern void secret_schema_unref(IntPtr schema);

    [DllImport(lso, EntryPoint = "secret_password_storev_sync")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool secret_password_storev_sync(IntPtr schema, IntPtr attributes, [MarshalAs(UnmanagedType.LPUTF8Str)] string? collection,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string label, [MarshalAs(UnmanagedType.LPUTF8Str)] string password, IntPtr cancellable, ref IntPtr error);

    [DllImport(lso, EntryPoint = "secret_password_lookupv_sync")]
    private static extern IntPtr secret_password_lookupv_sync(IntPtr schema, IntPtr attributes, IntPtr cancellable, ref IntPtr error);

    [DllImport(lso, EntryPoint = "secret_password_free")]
    private static extern void secret_password_free(IntPtr password);

    [DllImport(glib, EntryPoint = "g_hash_table_new")]
    private static extern IntPtr g_hash_table_new(IntPtr hash, IntPtr equal);

    [DllImport(glib, EntryPoint = "g_hash_table_insert")]
    private static extern void g_hash_table_insert(IntPtr table, IntPtr key, IntPtr value);

    [DllImport(glib, EntryPoint = "g_hash_table_unref")]
    private static extern void g_hash_table_unref(IntPtr table);

    [DllImport(glib, EntryPoint = "g_error_free")]
    private static extern void g_error_free(IntPtr error);
}
