using System.Text.Json;
using Midnight.Launcher.Net;

namespace Midnight.Launcher.Accounts;

// The saved accounts, in a single file under the launcher's own directory. Reads are
// done up front and writes go straight through — the file is tiny and only touched on
// sign-in, sign-out, and a token refresh.
public sealed class AccountStore
{
    private readonly MidnightPaths p;
    private readonly object lockObj = new();
    private List<Account> accounts;

    public AccountStore(MidnightPaths paths)
    {
        p = paths;
        accounts = Load();

        // Tokens already on disk would otherwise sit unregistered until the next
        // sign-in caused a write.
        foreach (var a in accounts)
        {
            Sanitizer.Register(a.MinecraftToken);
            Sanitizer.Register(a.MicrosoftRefreshToken);
            Sanitizer.Register(a.ServicesToken);
        }
    }

    public event Action? Changed;

    /// <summary>
    /// Hands out a copy taken under the lock, so callers can enumerate while another thread puts or
    /// removes. The Account objects themselves are still the stored ones.
    /// </summary>
    public IReadOnlyList<Account> All { get { lock (lockObj) return accounts.ToList(); } }

    /// <summary>
    /// A null uuid gives null.
    /// </summary>
    public Account? Get(string uuid) => uuid != null ? All.FirstOrDefault(a => a.Uuid == uuid) : null;

    // A missing or corrupt file comes back empty rather than crashing startup.
    private List<Account> Load()
    {
        var json = SecureStore.Read(p.AccountsFile);
        if (json == null)
            return [];
        try
        {
            return JsonSerializer.Deserialize<List<Account>>(json, Json.Options) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public void Put(Account account)
    {
        lock (lockObj)
        {
            // The uuid is the identity and matching is exact, so a dashed and an undashed spelling
            // of one profile count as two entries.
            var i = accounts.FindIndex(a => a.Uuid == account.Uuid);
            if (i >= 0)
            {
                // A linked account for a profile already held as a Microsoft account only
                // hands over its services token; anything else replaces the entry, keeping
                // the old services token if it brings none and the original date added.
                if (accounts[i].Kind == AccountKind.Microsoft && account.Kind == AccountKind.Linked)
                {
                    accounts[i].ServicesToken = account.ServicesToken;
                    accounts[i].ServicesTokenExpires = account.ServicesTokenExpires;
                }
                else
                {
                    if (account.ServicesToken == null)
                    {
                        account.ServicesToken = accounts[i].ServicesToken;
                        account.ServicesTokenExpires = accounts[i].ServicesTokenExpires;
                    }
                    account.Added = accounts[i].Added;
                    accounts[i] = account;
                }
            }
            else
                accounts.Add(account);

            // Saved inside the lock, so the file always matches a list state and two writers
            // cannot interleave.
            Save();
        }

        // Registered before the caller gets to finish its work, so no later log line
        // can carry them.
        Sanitizer.Register(account.MinecraftToken);
        Sanitizer.Register(account.MicrosoftRefreshToken);
        Sanitizer.Register(account.ServicesToken);

        // Raised outside the lock, so a handler never runs while the list is held.
        Changed?.Invoke();
    }

    public void Remove(string uuid)
    {
        lock (lockObj)
        {
            // An unknown uuid removes nothing but still rewrites the file and raises Changed.
            accounts.RemoveAll(a => a.Uuid == uuid);
            Save();
        }
        Changed?.Invoke();
    }

    // Updates an account in place — used when a token is refreshed but the profile
    // itself hasn't changed.
    public void Update(Account account) => Put(account);

    // Account files hold Minecraft and refresh tokens, so they go through SecureStore
    // rather than lying on disk for anyone who reads the file.
    private void Save() => SecureStore.Write(p.AccountsFile, JsonSerializer.Serialize(accounts, Json.Options));
}
