/*
 * Plain settable data classes for session and link responses; their string fields default to empty
 * and User to a new object, so only the nullable LinkPoll fields can be unset.
 */
namespace Midnight.Launcher.Services;

public sealed class SessionResponse
{
    public string Token { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
    public ServicesUser User { get; set; } = new();
}

public sealed class ServicesUser
{
    public string Uuid { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Studio { get; set; }
}

public sealed class LinkStart
{
    public string Code { get; set; } = "";
    public string PollToken { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
}

public sealed class LinkPoll
{
    public string Status { get; set; } = "";
    public string? Token { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public ServicesUser? User { get; set; }
}
