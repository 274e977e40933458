/*
 * Publishes the accounts that can launch as JSON in the instance's folder and polls another file
 * there for add or switch requests from the game. The constructor writes the list once, rewrites
 * it on every account change, and starts the polling loop. When the session exits, the bridge is
 * disposed: polling stops, the handler is removed and the published list is deleted.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Midnight.Launcher.Accounts;

namespace Midnight.Launcher.Launch;

/// <summary>
/// Lets the in-game addon see the launcher's accounts and ask to add or switch one.
///
/// The accounts that can launch are published to a file in the instance's folder; requests from the
/// addon are picked up from another file there.
/// </summary>
public sealed partial class AccountBridge : IDisposable
{
    public const string KeyVariable = "MIDNIGHT_ACCOUNT_KEY";

    private readonly LauncherCore _core;
    private readonly GameSession _session;
    private readonly byte[] _key;
    private readonly CancellationTokenSource _stop = new();

    public event Action<Account>? Switched;
    public event Action? AddAsked;

    /// <summary>Fresh key for this game session.</summary>
    public static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public AccountBridge(LauncherCore core, GameSession session, string key)
    {
        _core = core;
        _session = session;
        // Kept as UTF-8 bytes because Sign uses them directly as the HMAC-SHA256 key.
        _key = Encoding.UTF8.GetBytes(key);
        Publish();
        core.Accounts.Changed += Publish;
        session.Exited += _ => Dispose();
        _ = Watch();
    }

    /// <summary>The instance's own folder.</summary>
    private string Dir => _session.Instance.MidnightDir;

    /// <summary>
    /// Failed writes are ignored, so any earlier list file stays in place until a later change
    /// publishes successfully.
    /// </summary>
    private void Publish()
    {
        try
        {
            var accounts = new JsonArray();
            foreach (var a in _core.Accounts.All.Where(static a => a.CanLaunch))
                accounts.Add(new JsonObject { [FileEndpoints.Uuid] = a.Uuid, ["name"] = a.Name });
            Json.WriteAtomically(Path.Combine(Dir, FileEndpoints.Accounts),
                new JsonObject { [ContentKeys.Accounts] = accounts }.ToJsonString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private async Task Watch()
    {
        var requests = Path.Combine(Dir, FileEndpoints.AccountRequests);
        while (!_stop.IsCancellationRequested)
        {
            // Polls every 400 ms. Cancelling from Dispose ends the wait and returns, and this is
            // the only exit from the loop.
            try { await Task.Delay(400, _stop.Token); } catch (OperationCanceledException) { return; }
            if (!File.Exists(requests)) continue;
            JsonNode? request;
            try
            {
                request = JsonNode.Parse(File.ReadAllText(requests));
                // Deleting after a successful parse means each request is handled once. If reading
                // or parsing throws first, the file stays and is tried again on the next poll.
                File.Delete(requests);
            }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { continue; }

            switch (StringOf(request, ContentKeys.Operation))
            {
                case ContentKeys.Add: AddAsked?.Invoke(); break;
                case ContentKeys.Switch:
                    var uuid = StringOf(request, FileEndpoints.Uuid);
                    await SwitchAsync(uuid,
                        request?[FileEndpoints.Version] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0);
                    break;
            }
        }
    }

    private string Sign(string message) =>
        Convert.ToHexString(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(message))).ToLowerInvariant();

    /// <summary>
    /// Returns an empty string when the node is null, the key is missing or the value is not a
    /// string. An unknown or missing operation therefore matches no case and is ignored.
    /// </summary>
    private static string StringOf(JsonNode? node, string name) =>
        node?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    public void Dispose()
    {
        // A second call sees the token already cancelled and does nothing, so the session's exit
        // handler and an explicit Dispose can both run.
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        _core.Accounts.Changed -= Publish;
        try { File.Delete(Path.Combine(Dir, FileEndpoints.Accounts)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
