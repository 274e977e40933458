/*
 * Shows a banner for the current giveaway, built from the JSON in App.State.Giveaway, and keeps it
 * hidden when there is nothing to show. Layout uses the active slot if it can be claimed now or
 * has a claim start, and otherwise uses the ready slot. It builds a card, sets visibility and
 * starts or stops the one-second timer. It runs again on every GiveawayRead event and on accent
 * changes. Cards store a countdown label, a text function, a deadline and a poll period in shared
 * fields, and each timer tick uses these to refresh the text and sometimes reload the giveaway.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MidnightLauncher.Design;
using MidnightLauncher.Pages;
using static MidnightLauncher.Ui.GiveawaySlot;

namespace MidnightLauncher.Ui;

public sealed class GiveawayBanner : Border
{
	public const double Tall = 58;
	/// <summary>
	/// Fires every second while the banner is shown. Each tick updates the countdown and counts
	/// toward the reload periods.
	/// </summary>
	private readonly DispatcherTimer tm = new() {Interval = TimeSpan.FromSeconds(1)};
	private TextBlock? tmr;
	private Func<string>? timerText;
	private DateTime? timerStart;
	/// <summary>
	/// loads counts the ticks on which the banner was visible, and nothing resets it. tick is the
	/// reload period in ticks; 0 turns periodic reloads off.
	/// </summary>
	private int loads, tick;
	/// <summary>
	/// This brush is copied into each badge when the badge is built, so a new accent reaches the
	/// badge only through a rebuild.
	/// </summary>
	private IBrush icon = Brushes.Transparent;
	private TextBlock? eyebrow;

	public GiveawayBanner()
	{
		Height = Tall;
		BorderThickness = new(1);
		Padding = new(11);
		IsVisible = false;
		ClipToBounds = false;
		Bind(BorderBrushProperty, this.GetResourceObservable(Tokens.RowBorderAlt));
		Bind(CornerRadiusProperty, this.GetResourceObservable(Tokens.CardRadius));
		Bind(BoxShadowProperty, this.GetResourceObservable(Tokens.Shadow));
		tm.Tick += Tick;
		Tokens.AccentApplied += Reaccent;
		App.State.GiveawayRead += Layout;
		Accent();
		Layout();
	}

	void Accent()
	{
		// Uses the Dark resource if it resolves to a Color, and otherwise parses the default token
		// value.
		var a = Application.Current?.TryGetResource(Tokens.Dark, null, out var c) == true && c is Color color
			? color : Color.Parse(Tokens.Defaults[Tokens.Dark]);
		Background = Tokens.Horizontal(Tokens.Mix(Tokens.Card, a, 0.2), Tokens.Mix(Tokens.Card, a, 0.05));
		icon = new SolidColorBrush(Tokens.Mix(Tokens.Card, a, 0.34));
	}

	/// <summary>
	/// A missing key, a node that is not a value, or a wrong type gives false, 0 or "" instead of
	/// throwing.
	/// </summary>
	static bool Has(JsonNode? n, string k) => n?[k] is JsonValue jv && jv.TryGetValue(out bool b) && b;
	static long Int(JsonNode? n, string k) => n?[k] is JsonValue jv && jv.TryGetValue(out long v) ? v : 0;
	static string Text(JsonNode? n, string k) => n?[k] is JsonValue jv && jv.TryGetValue(out string? s) ? s! : "";
	static DateTime? Date(JsonNode? n, string k)
	{
		var s = Text(n, k);
		// DateTime.TryParse uses the current culture here. A string without an offset has
		// Unspecified kind, so ToUniversalTime treats it as local time.
		return s.Length > 0 && DateTime.TryParse(s, null, DateTimeStyles.RoundtripKind, out var d)
			? d.ToUniversalTime() : null;
	}

	void Layout()
	{
		var g = App.State.Giveaway;
		var active = g?[GiveawaySlot.Active] as JsonObject;
		// An active giveaway the user can neither claim now nor has a claim start for is treated
		// as absent, so the banner falls back to the ready card or hides.
		active = active != null && (Has(active, "canClaim") || Date(active, ClaimStart) != null) ? active : null;
		var ready = g?[Ready] as JsonObject;
		var show = App.State.Services != null && (active != null || ready != null);
		// These fields are cleared before the card is built because only some card kinds set them.
		// Without this, an old countdown or poll period would stay in effect.
		tmr = null;
		timerText = null;
		timerStart = null;
		tick = 0;
		Child = !show ? null : active != null ? ActiveCard(active) : ReadyCard(ready!, Has(g, GiveawaySlot.Notice));
		if (IsVisible != show)
		{
			IsVisible = show;
			(Parent as Control)?.InvalidateMeasure();
		}
		// Calling Timer right away fills the countdown text, which would otherwise stay blank
		// until the first tick a second later.
		if (show) tm.Start(); else tm.Stop();
		Timer();
	}

	// Running giveaway: prize, claim timing and count chips, then the Claim or Claimed button.
	Control ActiveCard(JsonObject a)
	{
		var ok = Has(a, CanClaim);
		var claimed = Has(a, Claimed);
		long prizeCount = Int(a, ActiveSlotNumber);
		var slot = Int(a, CreatorGiveawaySlot);
		var start = Date(a, ClaimStart);
		var status = new List<Control> {Prize(a[Prize1])};
		if (ok) status.Add(Chip(Icons.Clock, "Ready to claim"));
		else if (start is { } endTimeUtc)
		{
			var chip = Chip(Icons.Clock, "", out var label);
			tmr = label;
			timerText = () =>
			{
				// Rounds up and clamps at zero. For example, 3725.2 s left becomes 3726 s and
				// shows "1:02:06", and 125 s shows "2:05".
				var left = TimeSpan.FromSeconds(Math.Max(0, Math.Ceiling((endTimeUtc - DateTime.UtcNow).TotalSeconds)));
				var prefix = GiveawayPage.PageCount(prizeCount) > 1 ? "Claims open " : "Claim opens ";
				return prefix + (left.TotalHours >= 1
					? $"{(int)left.TotalHours}:{left.Minutes:00}:{left.Seconds:00}"
					: $"{left.Minutes}:{left.Seconds:00}");
			};
			timerStart = endTimeUtc;
			status.Add(chip);
		}
		status.Add(Chip(Icons.Box, $"{slot:N0} of {prizeCount:N0} watches"));
		status.Add(Chip(Icons.Timer, $"{Int(a, ActiveRemaining):N0} left"));

		// Both labels use the same action, which navigates to the giveaway page.
		var action = Ui.Btn(claimed ? "Claimed" : "Claim", claimed ? Icons.Check : Icons.Gift, Open, claimed ? Ui.Secondary : Ui.Primary);
		return CodeBanner(ok ? "Giveaway" : "Upcoming giveaway", Text(a, NotificationTitle), status, action);
	}

	// Next giveaway: progress toward unlocking it, or its start time with a countdown over the title.
	Control ReadyCard(JsonObject r, bool fresh)
	{
		// need is the claim target and have is the progress toward it.
		var need = Int(r, FreshSocialClaims);
		var have = Int(r, ActiveLastStart);
		var status = new List<Control>();
		string caption;
		if (!Has(r, Needs))
		{
			caption = $"Unlock after {need:N0} claims";
			status.Add(Progress(have, need));
			// While the giveaway is locked, the data is reloaded every 60 visible ticks so that
			// progress updates.
			tick = 60;
		}
		else
		{
			// The caption starts empty because the countdown text replaces it on the first Timer
			// call.
			caption = "";
			if (Date(r, Ends) is { } endTime)
			{
				timerStart = endTime;
				timerText = () =>
				{
					var left = (endTime - DateTime.UtcNow).TotalSeconds;
					return left <= 0 ? "Open now" : "Opens client " + Timer(TimeSpan.FromSeconds(Math.Ceiling(left)));
				};
				var local = endTime.ToLocalTime();
				// A start time later today shows as "18:30"; on another day it shows as "Mar 4,
				// 18:30", in invariant culture.
				status.Add(Chip(Icons.Clock, local.ToString(local.Date == DateTime.Now.Date ? "HH:mm" : "MMM d, HH:mm", CultureInfo.InvariantCulture)));
			}
			else caption = "Open now";
		}
		// In the locked case the list already holds the progress pill, so the prize is placed
		// after it at index 1. In every other case it goes first.
		status.Insert(status.Count <= 0 || Has(r, Needs) ? 0 : 1, Prize(r[Prize1]));
		status.Add(Chip(Icons.Box, Ui.Plural(Int(r, ActiveSlotNumber), "Watch", "Watches")));
		// The Claim button is shown only when the giveaway root has the Notice flag.
		var action = fresh ? Ui.BtnAsync("Claim", Icons.Gift, Claim, Ui.Secondary) : null;
		Control row = CodeBanner(caption, Text(r, NotificationTitle), status, action);
		// This must come after CodeBanner, because CodeBanner is what assigns the caption
		// TextBlock to eyebrow.
		if (timerText != null) tmr = eyebrow;
		return row;
	}

	/// <summary>
	/// Shows the two largest units. For example, 90061 s is "1d 1h", 3900 s is "1h 5m", 125 s is
	/// "2m 05s" and 45 s is "45s".
	/// </summary>
	static string Timer(TimeSpan span) =>
		span.TotalDays >= 1
			? $"{(int)span.TotalDays}d {span.Hours}h"
			: span.TotalHours >= 1 ? $"{(int)span.TotalHours}h {span.Minutes}m" : span.TotalMinutes >= 1 ? $"""{span.Minutes}m {span.Seconds.ToString().PadLeft(2, '0')}s""" : $"{span.Seconds}s";

	// Tinted gift badge, the caption line over the title, the chip strip and the action.
	Control CodeBanner(string caption, string title, List<Control> status, Control? action)
	{
		var badge = new Border
		{
			Width = 34, Height = 34, Background = this.icon,
			Child = Icons.Themed(Icons.Gift, Tokens.PrimaryForeground, 17, 2),
			VerticalAlignment = VerticalAlignment.Center,
		};
		badge.Bind(Border.CornerRadiusProperty, badge.GetResourceObservable(Tokens.CircleRadius));
		// Stored in a field so that ReadyCard can point its countdown at this caption line.
		eyebrow = new TextBlock
		{
			Text = caption, FontSize = 11.5, FontWeight = FontWeight.SemiBold,
			TextTrimming = TextTrimming.CharacterEllipsis,
			FontFeatures = new() { FontFeature.Parse(Tokens.TabularNumbers) },
		};
		eyebrow.Bind(TextBlock.ForegroundProperty, eyebrow.GetResourceObservable(Tokens.PrimaryForeground));
		var heading = new TextBlock  {Text = title, FontSize = 14, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis};
		var column = Ui.Col(1, eyebrow, heading);
		column.VerticalAlignment = VerticalAlignment.Center;
		// The width cap leaves room for the chip strip in the star column.
		column.MaxWidth = 300;
		var chips = new SpacedPanel {Spacing = 6, VerticalAlignment = VerticalAlignment.Center};
		foreach (var c in status) chips.Children.Add(c);
		if (action != null) action.VerticalAlignment = VerticalAlignment.Center;
		var grid = Ui.Cols("Auto,Auto,*,Auto", badge, column, chips, action!);
		grid.ColumnSpacing = 12;
		return grid;
	}

	// Single-row strip: the first child is measured at the available width, the rest
	// at Infinity; children that no longer fit are arranged off-screen and clipped.
	sealed class SpacedPanel : Panel
	{
		public double Spacing { get; set; }
		int fit;

		public SpacedPanel() { ClipToBounds = true; HorizontalAlignment = HorizontalAlignment.Left; }

		protected override Size MeasureOverride(Size availableSize)
		{
			double w = availableSize.Width, cx = 0, rh = 0;
			fit = 0;
			for (int i = 0; i < Children.Count; i++)
			{
				var child = Children[i];
				// Only the first chip is limited to the available width, so it can shrink and use
				// an ellipsis. Later chips report their full width.
				child.Measure(new(i == 0 ? w : double.PositiveInfinity, availableSize.Height));
				double next = cx + (i > 0 ? Spacing : 0) + child.DesiredSize.Width;
				// The first child is never dropped. For example, with w=200, Spacing=6 and widths
				// 80, 70 and 60, the chips reach 156 and the third would end at 222, so fit is 2.
				if (i > 0 && next > w + 0.5) break;
				cx = Math.Min(next, w);
				rh = Math.Max(rh, child.DesiredSize.Height);
				fit = i + 1;
			}
			return new(cx, rh);
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			double x = 0;
			for (int i = 0; i < Children.Count; i++)
			{
				var child = Children[i];
				// Children past fit are moved far outside the panel, and ClipToBounds hides them.
				if (i >= fit) child.Arrange(new(-10000, 0, child.DesiredSize.Width, child.DesiredSize.Height));
				else
				{
					// Shrinks a child to the width that remains, so a clamped first child ends
					// exactly at the edge.
					double cw = Math.Min(child.DesiredSize.Width, Math.Max(0, finalSize.Width - x));
					child.Arrange(new(x, (finalSize.Height - child.DesiredSize.Height) / 2, cw, child.DesiredSize.Height));
					x += cw + Spacing;
				}
			}
			return finalSize;
		}
	}

	// Item prizes show their rarity glyph and name; other prizes show their amount.
	static Border Prize(JsonNode? d)
	{
		// Anything that is not an item shows as an amount chip.
		if (Text(d, ItemReward.Type) != Item) return Chip(Icons.Wallet, $"{Int(d, ItemReward.Amount):N0} Originals");
		// An unknown or missing rarity uses the Uncommon glyph.
		var src = Text(d?[Item], ItemReward.Rarity) switch
		{
			Rarity.Common => Icons.Common,
			Rarity.Epic => Icons.Epic,
			Rarity.Legendary => Icons.Legendary,
			_ => Icons.Uncommon,
		};
		string name = Text(d?[Item], AnimationReward.Name);
		return Chip(src, name.Length > 0 ? name : "Item");
	}

	static Border Chip(string src, string text) => Chip(src, text, out _);

	// Icon and text pill; the text block is handed out so a countdown can update it.
	static Border Chip(string src, string text, out TextBlock label)
	{
		var gl = Icons.Themed(src, Tokens.BrushIcon, 12, 2);
		label = new TextBlock {Text = text, TextTrimming = TextTrimming.CharacterEllipsis};
		label.FontFeatures = new() { FontFeature.Parse(Tokens.TabularNumbers) };
		gl.VerticalAlignment = label.VerticalAlignment = VerticalAlignment.Center;
		// The pill style comes from a class name looked up in the string table. The progress pill
		// uses the same one.
		return Ui.Classes(new Border {Child = Ui.Row(6, gl, label), VerticalAlignment = VerticalAlignment.Center}, global::Resources.StringTable.lP());
	}

	// Progress pill: count text beside a thin track filled to done/total.
	static Border Progress(long done, long total)
	{
		var gl = Icons.Themed(Icons.Timer, Tokens.BrushIcon, 12, 2);
		// The count text is capped at the total. For example, 3 of 12 fills 18 px of the 72 px
		// track, and a total of 0 or less leaves the track empty.
		var tb = new TextBlock {Text = $"{Math.Min(done, total):N0} of {total:N0} claims"};
		tb.FontFeatures = new() { FontFeature.Parse(Tokens.TabularNumbers) };
		var fraction = total <= 0 ? 0 : Math.Clamp((double)done / total, 0, 1);
		var fill = new Border {Width = Math.Round(72 * fraction), Height = 4, HorizontalAlignment = HorizontalAlignment.Left};
		fill.Bind(BackgroundProperty, fill.GetResourceObservable(Tokens.Accent));
		fill.Bind(CornerRadiusProperty, fill.GetResourceObservable(Tokens.PillRadius));
		var track = new Border {Width = 72, Height = 4, Child = fill, ClipToBounds = true};
		track.Bind(BackgroundProperty, track.GetResourceObservable(Tokens.Track));
		track.Bind(CornerRadiusProperty, track.GetResourceObservable(Tokens.PillRadius));
		gl.VerticalAlignment = tb.VerticalAlignment = track.VerticalAlignment = VerticalAlignment.Center;
		return Ui.Classes(new Border {Child = Ui.Row(8, gl, tb, track), VerticalAlignment = VerticalAlignment.Center}, global::Resources.StringTable.lP());
	}

	static void Open() => MainWindow.Instance.Navigate(GiveawaySlot.Active, null);

	async Task Claim()
	{
		// Reloads only after the linking dialog's task completes.
		await DiscordLinking.ShowAsync(this);
		// Re-fetch for the new state.
		await App.State.LoadGiveawayAsync(false);
	}

	void Tick(object? s, EventArgs e) => Timer();

	void Timer()
	{
		// Ticks while the banner is hidden neither update the text nor count toward loads.
		if (!IsVisible) return;
		loads++;
		if (tmr != null && timerText != null) tmr.Text = timerText();
		// Hidden by an ancestor: skip the poll refreshes.
		if (!IsEffectivelyVisible) return;
		// Refetch every 5 ticks once the deadline is a few seconds past, and every `tick` ticks when set.
		if (timerStart is { } s0 && DateTime.UtcNow > s0.AddSeconds(3) && loads % 5 == 0
			|| tick > 0 && loads % tick == 0) App.State.LoadGiveawayAsync(false);
	}

	void Reaccent()
	{
		Accent();
		// Rebuilding gives the badge the new icon brush. A hidden banner gets it on its next
		// Layout.
		if (IsVisible) Layout();
	}
}
