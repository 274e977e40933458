using System.Runtime.InteropServices;
using System.Text;

using Midnight.Launcher.Content;

namespace Midnight.Launcher.Instances;

/// <summary>
/// Reads a SQLite database through the SQLite library already present on the machine, loaded at run time and
/// called through function pointers.
/// </summary>
/// <remarks>
/// <see cref="OpenCopy"/> takes a copy of the database, and of its write-ahead log when there is one, into a folder
/// of its own and opens that copy. <see cref="Dispose"/> closes the connection and deletes that folder.
/// </remarks>
public sealed class SqliteFile : IDisposable
{
    // SQLITE_OK.
    private const int SqliteOk = 0;

    // SQLITE_ROW.
    private const int SqliteRow = 100;

    // SQLITE_DONE.
    private const int SqliteDone = 101;

    // SQLITE_OPEN_READONLY.
    private const int OpenReadOnly = 1;

    // SQLITE_OPEN_READWRITE.
    private const int OpenReadWrite = 2;

    // SQLITE_OPEN_CREATE.
    private const int OpenCreate = 4;
    /// <summary>
    /// The library is looked up once per process; a null result is cached too, so a machine without
    /// SQLite is not searched again.
    /// </summary>
    private static readonly Lazy<NativeApi?> Library = new(LoadLibrary);
    private readonly NativeApi sqlite;
    private nint handle;
    private readonly string? copyFolder;

    private SqliteFile(NativeApi api, nint connection, string? copyFolder)
    {
        sqlite = api;
        handle = connection;
        this.copyFolder = copyFolder;
    }

    /// <summary>
    /// Whether the SQLite library could be found on this machine.
    /// </summary>
    public static bool Available => Library.Value is not null;

    /// <summary>
    /// Opens <paramref name="file"/> in place.
    /// </summary>
    public static SqliteFile? Open(string file)
    {
        NativeApi? api = Library.Value;
        return api is null ? null : new SqliteFile(api, OpenHandle(api, file), null);
    }

    /// <summary>
    /// Takes a copy of <paramref name="file"/> and its write-ahead log into a folder of its own and opens that.
    /// </summary>
    public static SqliteFile? OpenCopy(string file)
    {
        NativeApi? api = Library.Value;
        if (api is null)
        {
            return null;
        }
        // Each call gets a folder of its own from the first 12 characters of a new GUID, so two
        // copies of the same file never share a folder.
        string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), ya.aeh.KR() + Guid.NewGuid().ToString(ya.aeh.x())[..12]);
        Directory.CreateDirectory(folder);
        try
        {
            string copy = System.IO.Path.Combine(folder, ya.aeh.Kr());
            // The write-ahead log is copied next to the copy under the matching name, so changes
            // not yet written back into the main file are still seen by the copy.
            CopyShared(file, copy);
            if (File.Exists(file + ya.aeh.KS()))
            {
                CopyShared(file + ya.aeh.KS(), copy + ya.aeh.KS());
            }
            return new SqliteFile(api, OpenHandle(api, copy), folder);
        }
        catch
        {
            // Any failure while copying or opening removes the half-built folder before
            // rethrowing, since no SqliteFile exists yet to clean it up in Dispose.
            Directory.Delete(folder, recursive: true);
            throw;
        }
    }

    /// <summary>
    /// Whether the database holds a table called <paramref name="name"/>.
    /// </summary>
    public bool HasTable(string name)
        => Rows(ya.aeh.Ks() + name.Replace(ya.aeh.KT(), ya.aeh.Kt()) + ya.aeh.KT()).Count > 0;

    /// <summary>
    /// Runs <paramref name="sql"/> and returns every row, each column read as text.
    /// </summary>
    /// <remarks>
    /// A column that came back NULL reads as null.
    /// </remarks>
    public List<string?[]> Rows(string sql)
    {
        // A length of -1 makes SQLite read the text up to its terminator, which Utf8Z appends.
        if (sqlite.Prepare(handle, Utf8Z(sql), -1, out nint statement, System.IntPtr.Zero) != 0)
        {
            string? message = Marshal.PtrToStringUTF8(sqlite.Message(handle));
            throw new IOException(ya.aeh.KU() + message);
        }
        try
        {
            List<string?[]> list = [];
            // The column count is fixed for a prepared statement, so it is read once before
            // stepping.
            int columns = sqlite.Columns(statement);
            for (; ; )
            {
                int status = sqlite.Step(statement);
                // 101 is SqliteDone and 100 is SqliteRow; any other status is treated as an error.
                if (status == 101)
                {
                    return list;
                }
                if (status != 100)
                {
                    string? message2 = Marshal.PtrToStringUTF8(sqlite.Message(handle));
                    throw new IOException(ya.aeh.KU() + message2);
                }
                string?[] row = new string[columns];
                for (int i = 0; i < columns; i++)
                {
                    nint cell = sqlite.Text(statement, i);
                    // A null text pointer marks a NULL column, which stays null in the row.
                    row[i] = cell == System.IntPtr.Zero ? null : Marshal.PtrToStringUTF8(cell);
                }
                list.Add(row);
            }
        }
        finally
        {
            // The statement is finalized on every path, including errors, so it never keeps the
            // connection busy.
            sqlite.Finalize(statement);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (handle != System.IntPtr.Zero)
        {
            sqlite.Close(handle);
            // Zeroing the handle makes a second Dispose skip the close.
            handle = System.IntPtr.Zero;
        }
        if (copyFolder is not null)
        {
            try
            {
                // Failure to delete is ignored, for example when a file in the folder is still
                // locked, so Dispose never throws for it.
                Directory.Delete(copyFolder, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private static nint OpenHandle(NativeApi api, string file)
    {
        // The database is opened read-only and without OpenCreate, so a missing path fails rather
        // than creating an empty database.
        int status = api.Open(Utf8Z(file), out nint connection, OpenReadOnly, System.IntPtr.Zero);
        if (status != 0)
        {
            // The library's own message is used when a connection exists; otherwise the raw status
            // code is the only detail available.
            string message = ((connection != System.IntPtr.Zero) ? (Marshal.PtrToStringUTF8(api.Message(connection)) ?? ya.aeh.Ku() + status) : (ya.aeh.Ku() + status));
            // SQLite can hand back a connection even when opening fails, so it is closed here
            // before throwing to avoid leaking it.
            if (connection != System.IntPtr.Zero)
            {
                api.Close(connection);
            }
            throw new IOException(ya.aeh.KV() + System.IO.Path.GetFileName(file) + ya.aeh.BV() + message);
        }
        return connection;
    }

    private static void CopyShared(string source, string target)
    {
        using FileStream fileStream = File.Open(source, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using FileStream destination = File.Create(target);
        fileStream.CopyTo(destination);
    }

    private static byte[] Utf8Z(string text)
        => Encoding.UTF8.GetBytes(text + ya.aeh.Kv());

    private static NativeApi? LoadLibrary()
    {
        LibraryHandle library = default;
        // Candidate library names depend on the platform and are tried in order; the first one
        // that loads and exports every function is used.
        foreach (string item in OperatingSystem.IsWindows() ? new string[] { ya.aeh.KY() } : OperatingSystem.IsMacOS() ? [ya.aeh.KX(), ya.aeh.Kx()] : new string[] { ya.aeh.KW(), ya.aeh.Kw() })
        {
            if (!NativeLibrary.TryLoad(item, out library.Handle))
            {
                continue;
            }
            // A library missing any needed export is skipped and the next candidate is tried.
            try
            {
                return new NativeApi(GetFunction<OpenDelegate>(ya.aeh.Ky(), ref library), GetFunction<PrepareDelegate>(ya.aeh.KZ(), ref library), GetFunction<HandleDelegate>(ya.aeh.Kz(), ref library), GetFunction<HandleDelegate>(ya.aeh.kA(), ref library), GetFunction<TextDelegate>(ya.aeh.ka(), ref library), GetFunction<HandleDelegate>(ya.aeh.kB(), ref library), GetFunction<HandleDelegate>(ya.aeh.kb(), ref library), GetFunction<MessageDelegate>(ya.aeh.kC(), ref library));
            }
            catch (EntryPointNotFoundException)
            {
            }
        }
        return null;
    }

    private static T GetFunction<T>(string name, ref LibraryHandle library) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library.Handle, name));

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int OpenDelegate(byte[] fileName, out nint connection, int flags, nint vfs);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int PrepareDelegate(nint connection, byte[] sql, int length, out nint statement, nint tail);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int HandleDelegate(nint handle);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate nint TextDelegate(nint statement, int column);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate nint MessageDelegate(nint connection);

    [StructLayout(LayoutKind.Auto)]
    private struct LibraryHandle
    {
        public nint Handle;
    }

    /// <summary>
    /// The order of these members must match the arguments passed to the constructor in
    /// LoadLibrary.
    /// </summary>
    private sealed record NativeApi(OpenDelegate Open, PrepareDelegate Prepare, HandleDelegate Step, HandleDelegate Columns, TextDelegate Text, HandleDelegate Finalize, HandleDelegate Close, MessageDelegate Message);
}

/// <summary>
/// The result of matching an instance's mod files against Modrinth versions.
/// </summary>
public sealed record ModLookup
{
    private readonly string gameVersion;
    private readonly IReadOnlyList<(string, ModrinthVersion)> found;
    private readonly IReadOnlyList<string> notYet;
    private readonly IReadOnlyList<string> unknown;
    private readonly string? loaderKind;

    /// <summary>
    /// LoaderKind is not set by this constructor and stays null unless given through its
    /// initializer.
    /// </summary>
    public ModLookup(string GameVersion, IReadOnlyList<(string, ModrinthVersion)> Found, IReadOnlyList<string> NotYet, IReadOnlyList<string> Unknown)
    {
        gameVersion = GameVersion;
        found = Found;
        notYet = NotYet;
        unknown = Unknown;
    }

    public string GameVersion
    {
        get => gameVersion;
        init => gameVersion = value;
    }

    /// <summary>
    /// File names paired with the Modrinth version each was matched to.
    /// </summary>
    public IReadOnlyList<(string, ModrinthVersion)> Found
    {
        get => found;
        init => found = value;
    }

    public IReadOnlyList<string> NotYet
    {
        get => notYet;
        init => notYet = value;
    }

    /// <summary>
    /// Entries that could not be attributed.
    /// </summary>
    public IReadOnlyList<string> Unknown
    {
        get => unknown;
        init => unknown = value;
    }

    public string? LoaderKind
    {
        get => loaderKind;
        init => loaderKind = value;
    }
}
