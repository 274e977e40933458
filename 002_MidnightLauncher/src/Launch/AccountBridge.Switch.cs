using System.Text.Json.Nodes;
using Midnight.Launcher.Accounts;

namespace Midnight.Launcher.Launch;

public sealed partial class AccountBridge
{
    /// <summary>
    /// The game asked to play as another saved account: its token is refreshed and handed back in a reply signed
    /// with this session's key, so the game can trust it came from the launcher. An unknown account gets a signed
    /// refusal.
    /// </summary>
    private async Task SwitchAsync(string uuid, int version)
    {
        var account = _core.Accounts.Get(uuid);
        JsonObject reply;
        try
        {
            if (account is not { CanLaunch: true }) throw new LauncherException("unknown account");
            account = await _core.Microsoft.EnsureFreshAsync(account, _stop.Token);
            reply = new JsonObject
            {
                [FileEndpoints.Uuid] = account.Uuid, ["name"] = account.Name,
                ["token"] = account.MinecraftToken, [FileEndpoints.Version] = version,
            };
        }
        catch (Exception e) when (e is LauncherException or SessionExpiredException or HttpRequestException or OperationCanceledException)
        {
            account = null;
            reply = new JsonObject { [FileEndpoints.Uuid] = uuid, ["error"] = e.Message, [FileEndpoints.Version] = version };
        }
        var body = reply.ToJsonString();
        try
        {
            Json.WriteAtomically(Path.Combine(Dir, FileEndpoints.AccountReply),
                new JsonObject { ["body"] = body, ["signature"] = Sign(body) }.ToJsonString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
        if (account is not null) Switched?.Invoke(account);
    }
}
