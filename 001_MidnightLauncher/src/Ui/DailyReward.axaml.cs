/*
 * Shows the daily login reward cycle as a row of day cells, with either a claim button or a
 * countdown to the next claim. The constructor hides the control and starts LoadAsync, which
 * fetches the daily state from services only when they are online and stores it in _shown. Render
 * rebuilds the whole Content from _shown on every call. Claim asks the services to claim, shows a
 * toast, raises Claimed and then reloads. _wide selects a horizontal strip with the button beside
 * it or a grid with a progress row beneath, and _card wraps either layout in a card.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Midnight.Launcher.Services;
using MidnightLauncher.Design;

namespace MidnightLauncher.Ui;

/// <summary>The daily login reward strip — one cell per day of the cycle (past / today / ahead),
/// today's claim button, or the countdown until the next one. Self-hiding: with no services or
/// no rewards it shows nothing.</summary>
public sealed class DailyReward : UserControl
{
    /// <summary>Raised after a successful claim.</summary>
    public event Action<DailyClaimed>? Claimed;

    private readonly bool _wide, _card;
    private Daily? _shown;
    /// <summary>
    /// Generation counter bumped by each LoadAsync, so that only the most recent fetch gets to
    /// render.
    /// </summary>
    private int _gen;

    public DailyReward(bool wide, bool card)
    {
        _wide = wide; _card = card;
        IsVisible = false;                                     // shown only once there is something to say
        _ = LoadAsync();
    }

    private static string CountdownText(DateTime? at)
    {
        // A null NextAt counts as zero time left and falls into the under-a-minute text.
        TimeSpan left = at is { } t ? t.ToUniversalTime() - DateTime.UtcNow : TimeSpan.Zero;
        if (left.TotalMinutes < 1) return "Doar instant demult";
        // For example, 90 minutes left gives "1h 30m" and 45 minutes gives "45m".
        return left.TotalHours >= 1 ? $"{(int)left.TotalHours}h {left.Minutes}m" : $"{Math.Max(1, left.Minutes)}m";
    }

    private void Render()
    {
        Daily? d = _shown;
        if (d == null || d.Rewards.Count == 0) { Content = null; IsVisible = false; return; }

        // done is the index of today's cell. If a claim is ready it is Day - 1; otherwise it is
        // the streak wrapped by the cycle length. With 7 rewards and a streak of 9, done is 2, so
        // cells 0 and 1 are past and cell 2 is today.
        int days = d.Rewards.Count, done = d.Ready ? d.Day - 1 : (int)(Math.Max(0, d.Streak) % days);

        // Wide cells are a fixed 52 wide in a horizontal stack. Narrow cells get a NaN width, so
        // the UniformGrid stretches one equal column per day.
        Panel days_ = _wide
            ? new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center }
            : new UniformGrid { Columns = days, ColumnSpacing = 6 };
        for (int i = 0; i < days; i++)
        {
            // The last cell of the cycle gets the gem glyph instead of the sun.
            bool past = i < done, today = i == done, boss = i == days - 1;
            Control glyph = Icons.Themed(past ? Icons.Check : boss ? Icons.Gem : Icons.Sun, past ? Tokens.Good : today ? Tokens.Accent : Tokens.TextFaint, 14, 2);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            var num = Ui.Text($"{d.Rewards[i]:N0}", "strong"); num.HorizontalAlignment = HorizontalAlignment.Center; num.FontWeight = FontWeight.SemiBold;
            if (!past && !today) num.Classes.Add("muted");
            var cell = new Border { Width = _wide ? 52 : double.NaN, Height = 52 };
            cell.Child = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Children = { glyph, num } };
            cell = Ui.Tip(cell, $"Ziua {i + 1}: +{d.Rewards[i]} ⟡");
            cell.Bind(Border.CornerRadiusProperty, new DynamicResourceExtension("RadiusM"));
            cell.Bind(Border.BackgroundProperty, new DynamicResourceExtension(past ? "SurfaceRaised" : "Elevated"));
            cell.BorderThickness = new Thickness(today ? 1.5 : 1);
            cell.Bind(Border.BorderBrushProperty, new DynamicResourceExtension(past ? "BorderStrong" : today ? "Accent" : "Border"));
            days_.Children.Add(cell);
        }

        string streakText = d.Streak > 0 ? d.Streak == 1 ? "O zi de joc" : $"{d.Streak:N0} zile consecutive" : "Nicio serie";
        var flame = Ui.Text("🔥", "accent");
        flame.VerticalAlignment = VerticalAlignment.Center;
        var streak = Ui.Text(streakText, "small", "strong");
        streak.VerticalAlignment = VerticalAlignment.Center;
        var top = Ui.Cols("*,auto", flame, streak);
        top.ColumnSpacing = 12; top.MinHeight = 24;

        Control button;
        if (d.Ready)
        {
            // Clamping keeps the index inside Rewards even if Day falls outside 1..days.
            int prize = d.Rewards[Math.Clamp(d.Day - 1, 0, days - 1)];
            button = Ui.BtnAsync($"Revendică {prize:N0} ⟡", Icons.Sun, Claim, "strong", "accent");
        }
        else
        {
            // Shows the day just claimed, one before today's cell, wrapping backwards. With done 2
            // and 7 days this gives (2+6)%7+1 = 2; with done 0 it gives day 7.
            button = Ui.Text($"Ziua {(done + days - 1) % days + 1} ✓ · {CountdownText(d.NextAt)}", "muted", "strong");
        }
        button.VerticalAlignment = VerticalAlignment.Center;

        Control body;
        if (_wide)
        {
            var side = Ui.Cols("Auto,*", days_, null!, button);
            side.ColumnSpacing = 16;
            body = Ui.Col(12, top, side);
        }
        else
        {
            // Before a claim this shows the current day number; after it, the count of completed
            // cells.
            var prog = Ui.Text(d.Ready ? $"Ziua {d.Day}/{days}" : $"{done}/{days} zile", "small", "strong");
            prog.VerticalAlignment = VerticalAlignment.Center;
            var row = Ui.Cols("*,Auto", prog, button);
            row.ColumnSpacing = 8; if (d.Ready) row.MinHeight = 30;
            // The empty star row 2 absorbs any spare height, which pins the progress row to the
            // bottom.
            var grid = new Grid { RowDefinitions = RowDefinitions.Parse("Auto,Auto,*,Auto"), RowSpacing = 12 };
            Grid.SetRow(top, 0);
            Grid.SetRow(days_, 1);
            Grid.SetRow(row, 3);
            grid.Children.Add(top);
            grid.Children.Add(days_);
            grid.Children.Add(row);
            body = grid;
        }
        Content = _card ? Ui.Card(body, 16, "card") : body;
        IsVisible = true;
    }

    private async Task Claim()
    {
        var services = App.State.Services; if (services == null) return;
        try
        {
            DailyClaimed got = await services.ClaimDailyAsync();
            App.State.Toast($"Ziua {got.Day}: +{got.Crystals:N0} ⟡ · {got.Balance:N0} total", "good");
            Claimed?.Invoke(got);
        }
        catch (ServicesException ex)
        {
            App.State.Toast(ex.Message, "bad");
        }
        // The reload runs whether the claim succeeded or failed, so the next render reflects the
        // services' own cooldown and streak.
        await LoadAsync();                                      // the services state (the cooldown) is the authority
    }

    public async Task LoadAsync()
    {
        int gen = ++_gen;
        // When the status is anything but online, _shown is cleared and Render hides the control.
        var services = App.State.Status == ServicesStatus.Online ? App.State.Services : null;
        if (services == null) { _shown = null; Render(); return; }
        Daily? d;
        try { d = await services.DailyAsync(); }
        catch (Exception ex) when (ex is ServicesException or HttpRequestException or System.IO.IOException or TaskCanceledException or System.Text.Json.JsonException) { d = null; }
        // A newer LoadAsync began while this one awaited, so this older result is dropped.
        if (gen != _gen) return;
        _shown = d; Render();
    }
}
