/*
 * Shows the server-account dialog with invite counts and a form to vouch for a friend, and handles
 * leaving, reloading and paging back through conversations. LoadAsync and the two message loaders
 * catch the service errors they list and show them as a message or toast instead of throwing.
 * After each await, the message loaders check that the same conversation is still open before
 * touching the list. This stops a late response from overwriting a view the user has since
 * switched away from.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using AccountSwitching;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Midnight.Launcher.Services;
using MidnightLauncher.Ui;

namespace MidnightLauncher.Pages;

using Ui = MidnightLauncher.Ui.Ui;

public sealed partial class FriendsPage : Page, IArgumentPage {
    /// <summary>
    /// Does nothing without a services session. Missing JSON fields fall back to 0, an empty name
    /// or "Неизвестно", so a reply without freeInvitesLeft shows 0.
    /// </summary>
    async Task LoadAsync() {
        if (State.Services is not { } services) return;
        JsonObject account;
        // Only these four exception kinds become an overlay message; any other exception
        // propagates to the caller.
        try { account = await services.InvitesAsync(); }
        catch (Exception ex) when (
            ex is ServicesException or HttpRequestException or IOException or TaskCanceledException
        ) { Overlay.Current.Message("Учётная запись сервера", ex.Message); return; }
        var invitesLeft = account["freeInvitesLeft"]?.GetValue<long>() ?? 0;
        var friends = account["friendsCount"]?.GetValue<int>() ?? 0;
        var nick = State.ServicesUser?.Name ?? State.Account?.Name ?? "Неизвестно";
        TextBox? friendName = null;
        var panel = Ui.Col(14);
        panel.Tag = 460d;
        panel.Children.Add(Ui.Paragraph($"Приглашений осталось {invitesLeft}", "TextFillColorSecondaryBrush"));
        // Starts LoadAsync again without awaiting it, which refetches the account and builds a new
        // panel.
        panel.Children.Add(Ui.Btn("Обновить", null, () => _ = LoadAsync(), "TextFillColorSecondaryBrush"));
        // The inviter list is shown only when the array is non-empty. Each row shows a tag when
        // the entry's me flag is true, and "#id" otherwise, with id defaulting to 0.
        if (account["inviter"] is JsonArray invites && invites.Count > 0) {
            var list = Ui.Col(6);
            foreach (var node in invites) {
                var me = node?["me"]?.GetValue<bool>() ?? false;
                var id = node?["id"]?.GetValue<long>() ?? 0;
                var row = Ui.Cols("*,Auto",
                    Ui.Text(node?["name"]?.GetValue<string>() ?? ""),
                    me ? Ui.Tag("Выдано вами", "")
                        : Ui.Text($"#{id}", "Caption", "TextFillColorSecondaryBrush"));
                row.ColumnSpacing = 10;
                row.MinHeight = 24;
                list.Children.Add(row);
            }
            panel.Children.Add(Ui.Col(8,
                Ui.Text($"Получено {account["inviterCount"]?.GetValue<int>() ?? 0}; выдано {friends}", "Caption"),
                Ui.Classes(new Border { Child = list, Padding = new Thickness(12, 10) }, "MidnightRow")
            ));
        }
        // When inviteFrom is present no form is built, even if inviterUntil is set. RoundtripKind
        // keeps a UTC value's kind so ToLocalTime converts it correctly for display.
        if (account["inviteFrom"] is JsonObject invite) {
            panel.Children.Add(Ui.Text(
                $"Похлопотали за вас {invite["name"]?.GetValue<string>()}" +
                (invite["me"]?.GetValue<bool>() ?? false ? " (ваш запрос)" : ""),
                "Caption", "TextFillColorSecondaryBrush"));
        } else if (account["inviterUntil"]?.GetValue<string>() is { } until &&
            DateTime.TryParse(until, null, DateTimeStyles.RoundtripKind, out var date)) {
                var name = new TextBox { Watermark = "Ник друга", MaxLength = 16, Width = 200 };
            // A blank or whitespace-only nick shows an error. The invite is used only when Confirm
            // returns exactly true.
            var send = Ui.BtnAsync("Похлопотать", "", async () => {
                var target = name.Text?.Trim();
                if (string.IsNullOrEmpty(target)) { Overlay.Current.Message("Ошибка", "Введите ник друга"); return; }
                if (await Overlay.Current.Confirm($"Попросить за {target}", "TODO", "Начать")
                    is true)
                    await RunWithStatusAsync(() => services.UseInviteAsync(target), $"{target} теперь на вашей стороне");
            }, "Accent");
            panel.Children.Add(Ui.Col(8,
                Ui.Cols("*,Auto",
                    Ui.Text("", "Caption"),
                    Ui.Text($"Можно использовать {date.ToLocalTime()}", "Caption", "TextFillColorSecondaryBrush")),
                Ui.Cols("*,Auto", name, send).Apply(g => friendName = name)
            ));
        }
        await Overlay.Current.ShowCore("Учётная запись сервера", panel, close => friendName?.Focus(),
            ("Закрыть", "", ""));
    }

    async Task LeaveConversationAsync(Conversation conversation) {
        if (await Overlay.Confirm(
            conversation.Clan ? "Покинуть орден?" : "Закрыть беседу?",
            $"Беседа {conversation.Name} исчезнет из вашего списка?",
            "Покинуть", true)) {
            // Clears and re-renders the open conversation only if it is the one just left.
            await RunWithStatusAsync(() => State.Services!.LeaveConversationAsync(conversation.Id), $"Беседа {conversation.Name} временно покинута.");
            if (this.conversation?.Id == conversation.Id) {
                this.conversation = null;
                Render();
            }
        }
    }

    async Task ReloadConversationAsync(Conversation conversation) {
        // Captures the client before awaiting, so results are dropped if the client was replaced
        // or another conversation opened meanwhile.
        var client = Client;
        try {
            var messages = await client.MessagesAsync(conversation.Id, null, null, 50, CancellationToken.None);
            if (ReferenceEquals(client, Client) && this.conversation?.Id == conversation.Id) {
                this.messages.Clear();
                this.messages.AddRange(messages);
                // For example, 30 returned messages means the whole history is loaded.
                isLoading = messages.Count < 50;
                RebuildMessageList(true);
                MarkLatestRead();
            }
        } catch (ServicesException error) {
            State.Toast(error.Message, "", null);
        }
    }

    async Task LoadOlderMessagesAsync() {
        var conversation = this.conversation;
        if (conversation == null || messages.Count == 0) return;
        // Cleared in finally, so a failed request never leaves it set.
        isUpdating = true;
        try {
            // The cursor is the first list entry with a non-null Id.
            var older = await Client.MessagesAsync(conversation.Id,
                messages.Where(m => m.Id != null).Select(m => m.Id).FirstOrDefault(),
                null, 50, CancellationToken.None);
            if (this.conversation?.Id == conversation.Id && older.Count > 0) {
                // This keeps the distance from the bottom fixed. With extent 2000 and offset 300,
                // delta is 1700; after prepending, extent 3000 gives offset 1300, so the same
                // messages stay in view. The scroll is posted at Render priority so the rebuilt
                // extent is used.
                var offsetDelta = chatScroll.Extent.Height - chatScroll.Offset.Y;
                // Only IsVisibleMessage entries are inserted, while the later length check still
                // counts the whole batch.
                messages.InsertRange(0, older.Where(IsVisibleMessage));
                RebuildMessageList(false);
                Dispatcher.UIThread.Post(
                    () => chatScroll.Offset = new Vector(chatScroll.Offset.X, chatScroll.Extent.Height - offsetDelta),
                    DispatcherPriority.Render);
            }
            // A batch shorter than 50 means the start of the conversation has been reached; this
            // is set only when the same conversation is still open.
            if (this.conversation?.Id == conversation.Id)
                isLoading = older.Count < 50;
        } catch (ServicesException error) {
            State.Toast(error.Message, "", null);
        } finally {
            isUpdating = false;
        }
    }
}
