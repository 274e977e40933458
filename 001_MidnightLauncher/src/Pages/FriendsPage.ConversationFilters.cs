/*
 * Small helpers for the friends page: a background reload, leaving the party, matching
 * conversations and messages, and scrolling the chat.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Midnight.Launcher.Services;
using Resources;

namespace MidnightLauncher.Pages;

public sealed partial class FriendsPage : Page, IArgumentPage
{
    /// <summary>The invites notice's button opens the invites dialog.</summary>
    private void Refresh()
    {
        // Starts LoadAsync without awaiting it, so Refresh returns before loading finishes.
        _ = LoadAsync();
    }

    private async Task LeavePartyAsync()
    {
        try
        {
            await Client.PartyLeaveAsync();
            // Runs only after the leave call returns, so a ServicesException leaves the party
            // state unchanged and shows a toast instead.
            State.PartyIs(null);
        }
        catch (ServicesException e)
        {
            State.Toast(e.Message, StringTable.Bl());
        }
    }

    private bool MatchesConversation(Conversation c)
    {
        // Matches on id or name; for eV-kind conversations, any member name equal to lastError
        // also counts.
        return c.Id == lastError
               || c.Name == lastError
               || (c.Kind == StringTable.eV() && c.Members.Any(MatchesMemberName));
    }

    private bool MatchesMemberName(Member m)
    {
        return m.Name == lastError;
    }

    private bool IsVisibleMessage(Message m)
    {
        var filter = new MessageFilter { message = m };
        // Every entry in messages must pass IsOtherMessage; an empty list makes the message
        // visible.
        return messages.All(filter.IsOtherMessage);
    }

    private void ScrollToLatest()
    {
        chatScroll?.ScrollToEnd();
    }
}
