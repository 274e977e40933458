/*
 * Decides whether to offer Discord linking, and shows the linking dialog. OfferedAsync asks the
 * services for the link status and treats any service or transport failure as "no". ShowAsync
 * fetches a code, builds a panel with the code, a copy button, numbered steps and an optional
 * open-in-Discord button, then awaits the overlay. While it is open, the state's DiscordLinked
 * event closes it with the answer "linked", and the handler is removed in the finally block.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Midnight.Launcher.Services;
using MidnightLauncher.Design;
using System.Text.Json.Nodes;

namespace MidnightLauncher.Ui;

/// <summary>
/// Link Discord at the moment it's the user's own idea: offer the code, send
/// them to bot DM, and let them come straight back.
/// </summary>
public static class DiscordLinking
{
    /// <summary>
    /// Whether this account could link. The bot is separate from the services;
    /// linking talks to both, so either being unreachable means the button
    /// would lead somewhere broken. Off is treated as "not right now" too: this
    /// is an offer, not a setting.
    /// </summary>
    public static async Task<bool> OfferedAsync()
    {
        var s = App.State.Services;
        // Without a token there is nothing to ask the services, so no offer.
        if (s?.Token is null) return false;
        try
        {
            var status = await s.DiscordLinkAsync();
            // A missing "linked" is not true, so it passes; a missing "enabled" becomes false. For
            // example, {"enabled":true} offers, while {"linked":true,"enabled":true} does not.
            return status["linked"]?.GetValue<bool>() != true
                && (status["enabled"]?.GetValue<bool>() ?? false);
        }
        catch (Exception e) when (e is ServicesException or HttpRequestException or IOException or TaskCanceledException)
        {
            return false;
        }
    }

    public static async Task ShowAsync(Control owner)
    {
        var state = App.State;
        var s = state.Services;
        if (s?.Token is null) return;
        JsonObject code;
        // A ServicesException shows its own message, while transport failures get a generic one;
        // either way no dialog opens.
        try { code = await s.DiscordLinkCodeAsync(); }
        catch (ServicesException e) { Overlay.Current.Message("Discord", e.Message); return; }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
        { Overlay.Current.Message("Discord", "We couldn't reach Midnight Launcher."); return; }

        // A reply without "code" shows an empty code rather than failing.
        var value = code["code"]?.GetValue<string>() ?? "";
        var url = code["url"]?.GetValue<string>();

        // The code is the thing you read and type, so it's set large
        var text = Ui.Text(value, "DimTitle");
        text.LetterSpacing = 6;
        text.FontFeatures = new FontFeatureCollection { FontFeature.Parse("+tnum") };
        text.VerticalAlignment = VerticalAlignment.Center;

        var copy = Ui.IconBtnAsync("copy", "Copy", async () =>
        {
            var clipboard = TopLevel.GetTopLevel(owner)?.Clipboard;
            if (clipboard is not null) await clipboard.SetTextAsync(value);
            state.Toast("Copied", "ok");
        }, "S", "P");
        copy.VerticalAlignment = VerticalAlignment.Center;

        var codeRow = Ui.Row(8, text, copy);
        codeRow.HorizontalAlignment = HorizontalAlignment.Center;
        var codeBorder = Ui.Classes(new Border { Child = codeRow, Padding = new(14, 12) }, "Field");

        var steps = Ui.Col(8, CreateBadge(1, "Copy the long code above"), CreateBadge(2, "Send it to the bot in a direct message"), CreateBadge(3, "Come back here, you'll see the confirmation"));
        var hint = Ui.Paragraph(
            "Your email and password are never involved. If you mean the bot itself, its messages follow your group's guild setting.",
            "Dim", "S");

        // The button exists only when the reply carried a url.
        var discord = url is not null
            ? Ui.Btn("Open in Discord", "brand", () => Files.Open(url), "S", "P0")
            : null;
        if (discord is not null) discord.HorizontalAlignment = HorizontalAlignment.Left;

        var body = Ui.Col(14, steps, codeBorder, hint, Ui.Paragraph("On a phone: take the long code, send it to @example_link_bot, then come back here.", "Dim", "S"), discord);
        body.Tag = 420.0;

        // close is null until ShowCore hands over its closer through the lambda below.
        Action<string>? close = null;
        // If the link event fires before close is set, the ?. makes it a no-op.
        void linked() => close?.Invoke("linked");
        state.DiscordLinked += linked;
        try
        {
            // Only a close triggered by the link event yields "linked"; any other answer ends the
            // dialog without the toast.
            var answer = await Overlay.Current.ShowCore("Discord", body, c => close = c, ("OK", "P", ""));
            if (answer == "linked")
                state.Toast("Discord is linked", "ok");
        }
        finally { state.DiscordLinked -= linked; }
    }

    private static Control CreateBadge(int number, string text)
    {
        // The invariant culture formats the step number the same under any locale.
        var digit = Ui.Text(number.ToString(System.Globalization.CultureInfo.InvariantCulture), "Line", "S");
        digit.HorizontalAlignment = HorizontalAlignment.Center;
        digit.VerticalAlignment = VerticalAlignment.Center;
        var badge = Ui.Classes(new Border
        {
            Width = 22, Height = 22,
            Child = digit,
            CornerRadius = Tokens.Radius(6),
            VerticalAlignment = VerticalAlignment.Center,
        }, "Stage");
        var label = Ui.Paragraph(text, "S");
        label.VerticalAlignment = VerticalAlignment.Center;
        // The "Auto" column fits the 22-wide badge, and "*" gives the label the rest of the width.
        var row = Ui.Cols("Auto,*", badge, label);
        row.ColumnSpacing = 10;
        return row;
    }
}
