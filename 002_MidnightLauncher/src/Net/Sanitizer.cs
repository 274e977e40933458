namespace Midnight.Launcher.Net;

/// <summary>Keeps the secrets the launcher holds out of the text it writes: logs and crash files show *** instead.</summary>
public static class Sanitizer
{
    /// <summary>Names under which the accounts key sits in the system keyring (placeholders made from their names; see README "Stand-ins").</summary>
    public const string KeyringLabel = "KeyringLabel";
    public const string KeyringService = "KeyringService";
    public const string KeyringAccount = "KeyringAccount";

    private static readonly HashSet<string> secrets = new(StringComparer.Ordinal);

    /// <summary>Remembers a secret for the rest of the run; short or empty values are ignored, since they would match ordinary text.</summary>
    public static void Register(string? secret)
    {
        if (secret is null || secret.Length < 8) return;
        lock (secrets) secrets.Add(secret);
    }

    public static string Clean(string text)
    {
        lock (secrets)
            foreach (var secret in secrets.OrderByDescending(static s => s.Length))
                text = text.Replace(secret, "***", StringComparison.Ordinal);
        return text;
    }
}
