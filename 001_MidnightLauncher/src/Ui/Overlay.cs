using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace MidnightLauncher.Ui;

// In-window modal layer: a dim scrim and a centered card drawn into the window's dialog layer,
// so the rest of the chrome stays where it is. Show(title, body, buttons) awaits the tag of the
// button the user chose; Esc, the close X and a click on the scrim answer null.
//
// Sheet / Anchored / Stage are the raw primitives other overlay kinds reuse; toasts stack in
// their own panel.
public sealed class Overlay
{
	// Per overlay host, weakly keyed by the window it renders into.
	static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Avalonia.Controls.Window, Overlay>
		hosts = new();

	public Overlay(Avalonia.Controls.Panel dialogLayer, Avalonia.Controls.StackPanel toasts,
		Avalonia.Controls.Window window = null)
	{
		this.dialogLayer = dialogLayer;
		this.toasts = toasts;
		this.window = window;
		// AddOrUpdate lets a second overlay built for the same window replace the first as that
		// window's host.
		if (window is not null) hosts.AddOrUpdate(window, this);
	}

	// The overlay of the window `from` lives in, else Current.
	public static Overlay Of(Avalonia.Visual from)
	{
		// Climb out of popup roots to the window that owns them.
		var top = from is null ? null : Avalonia.Controls.TopLevel.GetTopLevel(from);
		// A popup's ParentTopLevel leads to the window that owns it; the self-reference check
		// stops the climb from looping when a root points back at itself.
		while (top is Avalonia.Controls.Primitives.PopupRoot root && root.ParentTopLevel != top)
			top = root.ParentTopLevel;
		// Windows with no registered host, and visuals not yet in any tree, fall back to Current,
		// which may itself be null.
		return top is Avalonia.Controls.Window w && hosts.TryGetValue(w, out var host) ? host : Current;
	}

	// The host this overlay renders into: the instance's own window, else the main one.
	Avalonia.Controls.Window Host => window ?? MainWindow.Instance;

	// Only the main window's overlay toggles the dialog blur.
	void SetBlur(bool on)
	{
		// Overlays bound to another window leave the main window's blur alone; only the host-less
		// overlay reaches MainWindow.Instance.
		if (window is null)
		{
			MainWindow.Instance.SetDialogBlur(on);
		}
	}

	// The dim fill behind a modal card.
	internal static global::Avalonia.Media.IBrush DialogDimBrush()
		=> new global::Avalonia.Media.SolidColorBrush(MidnightLauncher.Design.Tokens.DialogDim);

	// The layer dialogs render into.
	readonly Avalonia.Controls.Panel dialogLayer;

	// The stack toasts land in.
	readonly Avalonia.Controls.StackPanel toasts;

	// The window this overlay renders into. Null = the main window.
	readonly Avalonia.Controls.Window window;

	// The fallback overlay when a visual has no host of its own.
	public static Overlay Current { get; set; }

	public static event System.Action<bool> VisibilityChanged;

	public bool HasDialog => dialogLayer.Children.Count > 0;

	// The top dialog card's bounds in the host window; null when no card is shown.
	public Avalonia.Rect? CardArea()
	{
		// Only the last child of the layer counts, since the most recently shown dialog is the
		// topmost one.
		if (dialogLayer.Children.Count == 0
			|| dialogLayer.Children[^1] is not Avalonia.Controls.Panel back)
			return null;
		var card = back.Children.OfType<Avalonia.Controls.Border>()
			.FirstOrDefault(b => b.Classes.Contains(Resources.StringTable.gD()));
		// A card that has not been measured yet has zero width, so it reports no area instead of
		// an empty rect at the origin.
		if (card is null || card.Bounds.Width < 1) return null;
		var origin = card.TranslatePoint(new Avalonia.Point(), Host);
		return origin is { } o ? new Avalonia.Rect(o, card.Bounds.Size) : null;
	}

	public System.Threading.Tasks.Task<string> Show(string title, Avalonia.Controls.Control body,
		params (string label, string tag, string classes)[] buttons)
		=> ShowCore(title, body, null, buttons);

	// The core modal: returns the chosen tag, or null when dismissed.
	// `ready` gets the close callback once the card is wired (the prompt hooks Enter with it).
	public System.Threading.Tasks.Task<string> ShowCore(string title, Avalonia.Controls.Control body,
		System.Action<System.Action<string>> ready,
		params (string label, string tag, string classes)[] buttons)
		=> ShowCore(title, null, body, ready, buttons);

	public System.Threading.Tasks.Task<string> ShowCore(string title, string note,
		Avalonia.Controls.Control body,
		System.Action<System.Action<string>> ready,
		params (string label, string tag, string classes)[] buttons)
	{
		// Titled dialogs are sheets: title row, body, right-aligned button bar, X in the title row.
		if (title.Length > 0)
		{
			// Buttons are built before Sheet hands back its close callback, so each button reads
			// this variable when clicked rather than capturing a value now.
			System.Action<string> sheetClose = null;
			Avalonia.Controls.Control heading = Ui.Text(title, Resources.StringTable.dU());
			if (!string.IsNullOrEmpty(note))
			{
				var mute = Ui.Text(note, Resources.StringTable.E());
				mute.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
				heading.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
				var top = Ui.Cols(Resources.StringTable.BH(), heading, mute);
				top.ColumnSpacing = 8;
				heading = top;
			}

			// Set again after the note branch because heading may have been replaced by the column
			// grid.
			heading.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
			var titleRow = new Avalonia.Controls.Grid { MinHeight = 30 };
			titleRow.Children.Add(heading);
			Avalonia.Controls.Control footer = null;
			if (buttons.Length != 0)
			{
				Avalonia.Controls.StackPanel bar = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
				bar.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
				foreach (var (label, tag, classes) in buttons)
					bar.Children.Add(Ui.Btn(label, null, () => sheetClose?.Invoke(tag),
						classes.Length > 0 ? classes.Split(' ') : System.Array.Empty<string>()));
				footer = bar;
			}

			// A double stored in body.Tag overrides the 460 default width; any other Tag value is
			// ignored.
			return Sheet(titleRow, body, footer, body.Tag is double sw ? sw : 460, c =>
			{
				// The sheet's close is stored first so the buttons work, then passed on to the
				// caller's ready hook.
				sheetClose = c;
				ready?.Invoke(c);
			});
		}

		// Titled dialogs have already returned above, so from here on the dialog has no title and
		// the X floats over the body.
		System.Threading.Tasks.TaskCompletionSource<string> done = new();
		Avalonia.Controls.Grid overlay = null;
		void close(string choice)
		{
			// Overlay is only null when close runs during Scene, before the layer has been
			// assigned.
			if (overlay is not null)
			{
				dialogLayer.Children.Remove(overlay);
				// Blur and listeners follow whether any dialog remains, so closing one of several
				// stacked dialogs keeps the blur on.
				SetBlur(HasDialog);
				VisibilityChanged?.Invoke(HasDialog);
			}

			// TrySetResult makes repeated closes harmless: the first choice wins and later ones
			// are ignored.
			done.TrySetResult(choice);
		}

		Avalonia.Controls.StackPanel row = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
		row.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
		foreach (var (label, tag, classes) in buttons)
			row.Children.Add(Ui.Btn(label, null, () => close(tag),
				classes.Length > 0 ? classes.Split(' ') : System.Array.Empty<string>()));
		Avalonia.Controls.Button x = Ui.IconBtn(Resources.StringTable.f(), Resources.StringTable.Bd(),
			() => close(null), Resources.StringTable.g(), Resources.StringTable.F());
		// A bodyless alert keeps its X in the card's top-right corner.
		x.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
		x.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
		// The negative margins pull the X into the card padding, close to the corner.
		x.Margin = new Avalonia.Thickness(0, -4, -6, 0);
		Avalonia.Controls.Panel layered = new();
		layered.Children.Add(Ui.Col(12, body, buttons.Length > 0 ? row : null));
		layered.Children.Add(x);
		var card = new Avalonia.Controls.Border { Child = new Avalonia.Controls.ScrollViewer
		{
			Content = layered, MaxHeight = System.Math.Max(240, Host.Bounds.Height - 100),
			HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
		}, Padding = new Avalonia.Thickness(20) };
		// Example: a 400px-wide host gives min(460, 352) = 352, then MinWidth lifts it back to 340
		// only when the host gets narrower than 388.
		card.Width = System.Math.Min(body.Tag is double bw ? bw : 460, Host.Bounds.Width - 48);
		card.MaxWidth = Host.Bounds.Width - 48;
		card.MinWidth = 340;
		card.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
		card.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
		card.Margin = new Avalonia.Thickness(16);
		card = Ui.Classes(card, Resources.StringTable.gD());
		overlay = Scene(card, body, close);
		ready?.Invoke(close);
		return done.Task;
	}

	// A titled sheet: header row with the close X, scrolling body, optional footer row.
	public System.Threading.Tasks.Task<string> Sheet(Avalonia.Controls.Control header, Avalonia.Controls.Control body,
		Avalonia.Controls.Control footer, double width,
		System.Action<System.Action<string>> ready = null)
	{
		System.Threading.Tasks.TaskCompletionSource<string> done = new();
		Avalonia.Controls.Grid overlay = null;
		void close(string choice)
		{
			// The Contains check makes a second close a no-op instead of a second blur and
			// visibility update.
			if (overlay is not null && dialogLayer.Children.Contains(overlay))
			{
				dialogLayer.Children.Remove(overlay);
				SetBlur(HasDialog);
				VisibilityChanged?.Invoke(HasDialog);
			}

			done.TrySetResult(choice);
		}

		var x = Ui.IconBtn(Resources.StringTable.f(), Resources.StringTable.Bd(), () => close(null),
			Resources.StringTable.g(), Resources.StringTable.F());
		x.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
		var titlebar = new Avalonia.Controls.Grid { Height = 30, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
		titlebar.Children.Add(x);
		var head = Ui.Cols(Resources.StringTable.Br(), header, titlebar);
		head.ColumnSpacing = 12;
		head.Margin = new Avalonia.Thickness(20, 18, 16, 14);
		var content = new Avalonia.Controls.ScrollViewer { Content = new Avalonia.Controls.Border
		{
			Child = body,
			Padding = new Avalonia.Thickness(20, 0, 20, footer is null ? 20 : 4)
		}, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
		};
		var stack = new Avalonia.Controls.Grid
		{
			RowDefinitions = Avalonia.Controls.RowDefinitions.Parse(Resources.StringTable.Bi())
		};
		Avalonia.Controls.Grid.SetRow(content, 1);
		stack.Children.Add(head);
		stack.Children.Add(content);
		if (footer is not null)
		{
			var foot = new Avalonia.Controls.Border
			{
				Child = footer,
				Padding = new Avalonia.Thickness(20, 14, 20, 20)
			};
			Avalonia.Controls.Grid.SetRow(foot, 2);
			stack.Children.Add(foot);
		}

		// `width` is the caller's preferred width, capped by the host window.
		var card = Ui.Classes(new Avalonia.Controls.Border
		{
			Child = stack, Width = System.Math.Min(width, Host.Bounds.Width - 48),
			MaxWidth = Host.Bounds.Width - 48, MinWidth = 340,
			MaxHeight = System.Math.Max(260, Host.Bounds.Height - 64),
			HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
			VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
			Margin = new Avalonia.Thickness(16)
		}, Resources.StringTable.gD());
		// The card fill must follow the card's corner.
		ClipToCorner(card, stack);
		overlay = Scene(card, body, close);
		// Widths and heights are read from the host only once, so they are recomputed whenever the
		// overlay's size changes with the window.
		overlay.SizeChanged += (_, _) =>
		{
			card.Width = System.Math.Min(width, Host.Bounds.Width - 48);
			card.MaxWidth = Host.Bounds.Width - 48;
			card.MaxHeight = System.Math.Max(260, Host.Bounds.Height - 64);
		};
		ready?.Invoke(close);
		return done.Task;
	}

	// A menu card placed under `anchor`; a click anywhere off the card or Esc dismisses it.
	public System.Threading.Tasks.Task<string> Anchored(Avalonia.Controls.Border card,
		Avalonia.Controls.Control anchor, Avalonia.Controls.Control lit, System.Action<System.Action<string>> ready = null)
	{
		System.Threading.Tasks.TaskCompletionSource<string> done = new();
		Avalonia.Controls.Grid overlay = null;
		// The dim wash leaves `lit` visible through a hole; on the main window it starts below the top row.
		var scrim = new BackdropHole(lit, dialogLayer,
			lit is not null && window is null ? MainWindow.Instance?.TopRow : null);
		card.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
		card.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
		// A transparent background makes the whole overlay hit-testable, so clicks outside the
		// card still reach the dismiss handler below.
		overlay = new Avalonia.Controls.Grid { Background = Avalonia.Media.Brushes.Transparent };
		overlay.Children.Add(scrim);
		overlay.Children.Add(card);
		void close(string choice)
		{
			if (overlay is not null && dialogLayer.Children.Contains(overlay))
			{
				dialogLayer.Children.Remove(overlay);
				SetBlur(HasDialog);
				VisibilityChanged?.Invoke(HasDialog);
			}

			done.TrySetResult(choice);
		}

		overlay.PointerPressed += (_, e) =>
		{
			// Clicks on the menu itself select; anywhere else dismisses.
			if (e.Source is Avalonia.Visual v && ViewContains(v, card)) return;
			close(null);
		};
		overlay.KeyDown += (_, e) =>
		{
			if (e.Key == Avalonia.Input.Key.Escape)
			{
				close(null);
				e.Handled = true;
			}
		};
		// The overlay must be in the layer before place() runs, because placement reads the
		// layer's bounds.
		dialogLayer.Children.Add(overlay);
		place();
		overlay.SizeChanged += (_, _) => place();
		card.SizeChanged += (_, _) => place();
		void place()
		{
			// The card keeps its own width (560 when unset); MaxWidth caps it by the layer, so the
			// width comes back when the layer widens again. Height is free.
			if (double.IsNaN(card.Width)) card.Width = 560;
			card.MaxWidth = dialogLayer.Bounds.Width - 32;
			var w = System.Math.Min(card.Width, card.MaxWidth);
			// DesiredSize includes the margin set by the previous placement, so that margin is
			// subtracted to get the card's own height.
			var h = System.Math.Max(0, card.DesiredSize.Height - card.Margin.Top - card.Margin.Bottom);
			Avalonia.Point? at = anchor is null ? null : anchor.TranslatePoint(
				new Avalonia.Point(anchor.Bounds.Width, anchor.Bounds.Height), dialogLayer);
			if (at is not { } o)
			{
				// No anchor: center the card in the layer.
				var fit = System.Math.Min(h, dialogLayer.Bounds.Height - 32);
				card.MaxHeight = dialogLayer.Bounds.Height - 32;
				// Example: a 1000×700 layer with w = 560 and fit = 300 gives margins left 220, top
				// 200; each side is never less than 16.
				card.Margin = new Avalonia.Thickness(System.Math.Max(16, (dialogLayer.Bounds.Width - w) / 2),
					System.Math.Max(16, (dialogLayer.Bounds.Height - fit) / 2),
					0, 0);
				return;
			}

			// Right-aligned to the anchor, expanding left, clamped inside the layer; flips above
			// when too little room remains below.
			var left = System.Math.Clamp(o.X - w, 16, System.Math.Max(16, dialogLayer.Bounds.Width - w - 16));
			var top = System.Math.Max(16, o.Y + 8);
			var room = dialogLayer.Bounds.Height - top - 16;
			// Below 260px of room the card is pushed up so its bottom sits 16px above the layer's
			// bottom edge.
			if (room < 260)
			{
				top = System.Math.Max(16, dialogLayer.Bounds.Height - 16 -
				                          System.Math.Min(h, dialogLayer.Bounds.Height - 32));
				room = dialogLayer.Bounds.Height - top - 16;
			}

			// MaxHeight never drops below 200, even when less room remains.
			card.MaxHeight = System.Math.Max(200, room);
			card.Margin = new Avalonia.Thickness(left, top, 0, 0);
		}

		SetBlur(true);
		VisibilityChanged?.Invoke(true);
		Ui.FadeIn(scrim, 0, 180);
		Ui.FadeIn(card, -6, 180);
		card.Focusable = true;
		// Focus is posted so it runs after the card has been attached and laid out; otherwise Esc
		// would not reach the overlay's KeyDown.
		Avalonia.Threading.Dispatcher.UIThread.Post(() => card.Focus());
		ready?.Invoke(close);
		return done.Task;
	}

	// A raw overlay in the dialog layer — ready gets close(choice). The view brings its own
	// backdrop; Esc closes with null.
	public System.Threading.Tasks.Task<string> Stage(Avalonia.Controls.Control view,
		System.Action<System.Action<string>> ready = null)
	{
		System.Threading.Tasks.TaskCompletionSource<string> done = new();
		Avalonia.Controls.Grid overlay = null;
		void close(string choice)
		{
			if (overlay is not null && dialogLayer.Children.Contains(overlay))
			{
				dialogLayer.Children.Remove(overlay);
				SetBlur(HasDialog);
				VisibilityChanged?.Invoke(HasDialog);
			}

			done.TrySetResult(choice);
		}

		Avalonia.Controls.Grid host = new() { Background = Avalonia.Media.Brushes.Transparent };
		host.Children.Add(view);
		overlay = host;
		overlay.KeyDown += (_, e) =>
		{
			if (e.Key == Avalonia.Input.Key.Escape)
			{
				close(null);
				e.Handled = true;
			}
		};
		dialogLayer.Children.Add(overlay);
		// Stage does not touch the blur, because the view supplies its own backdrop.
		VisibilityChanged?.Invoke(true);
		Ui.FadeIn(overlay, 0, 180);
		view.Focusable = true;
		Avalonia.Threading.Dispatcher.UIThread.Post(() => view.Focus());
		ready?.Invoke(close);
		return done.Task;
	}

	static bool ViewContains(Avalonia.Visual local, Avalonia.Visual root)
	{
		for (Avalonia.Visual v = local; v is not null; v = v.GetVisualParent())
			if (ReferenceEquals(v, root)) return true;
		return false;
	}

	// The dim scrim and the centered card; a click on the scrim or Esc closes with null.
	Avalonia.Controls.Grid Scene(Avalonia.Controls.Border card, Avalonia.Controls.Control body,
		System.Action<string> close)
	{
		var scrim = new Avalonia.Controls.Border { Background = DialogDimBrush() };
		scrim.PointerPressed += (_, e) =>
		{
			// Only a press landing on the scrim itself closes, not one that bubbles up from the
			// card.
			if (e.Source == scrim) close(null);
		};
		var layer = new Avalonia.Controls.Grid();
		layer.Children.Add(scrim);
		layer.Children.Add(card);
		layer.KeyDown += (_, e) =>
		{
			if (e.Key == Avalonia.Input.Key.Escape)
			{
				close(null);
				e.Handled = true;
			}
		};
		dialogLayer.Children.Add(layer);
		SetBlur(true);
		VisibilityChanged?.Invoke(true);
		Ui.FadeIn(scrim, 0, 180);
		PlayEntranceAnimation(card);
		// Focus the first text input of the body, else the layer itself.
		Avalonia.Threading.Dispatcher.UIThread.Post(() => (FirstInput(body) ?? layer).Focus());
		return layer;
	}

	// The card entrance: scale 0.97→1, a 6px rise and opacity 0→1 over 220ms, ease-out cubic.
	internal static void PlayEntranceAnimation(Avalonia.Controls.Control view)
	{
		// With reduced motion the card stays at full opacity with no transform.
		if (App.ReduceMotion) return;
		view.Opacity = 0;
		var scale = new Avalonia.Media.ScaleTransform(.97, .97);
		var rise = new Avalonia.Media.TranslateTransform(0, 6);
		view.RenderTransformOrigin = new Avalonia.RelativePoint(.5, .5, Avalonia.RelativeUnit.Relative);
		view.RenderTransform = new Avalonia.Media.TransformGroup { Children = { scale, rise } };
		var started = System.DateTime.UtcNow;
		Avalonia.Threading.DispatcherTimer.Run(() =>
		{
			// t is the elapsed fraction of 220ms capped at 1; k = 1 − (1 − t)³, so at t = 0.5 k =
			// 0.875.
			var t = System.Math.Min(1, (System.DateTime.UtcNow - started).TotalMilliseconds / 220);
			var k = 1 - System.Math.Pow(1 - t, 3);
			view.Opacity = k;
			scale.ScaleX = scale.ScaleY = .97 + .03 * k;
			rise.Y = 6 * (1 - k);
			if (t >= 1)
			{
				// The transform is cleared at the end so the finished card renders with no
				// leftover scale.
				view.RenderTransform = null;
			}

			// Returning false stops the timer after the last frame.
			return t < 1;
		}, System.TimeSpan.FromMilliseconds(12));
	}

	// The first text input in the tree (top-down), or null.
	static Avalonia.Controls.Control FirstInput(Avalonia.Controls.Control root)
	{
		if (root is Avalonia.Controls.TextBox) return root;
		if (root is Avalonia.Controls.Panel panel)
			foreach (Avalonia.Controls.Control child in panel.Children)
			{
				var found = FirstInput(child);
				if (found is not null) return found;
			}

		// Only panels, decorators and content controls are searched; inputs inside other templated
		// controls are not found.
		if (root is Avalonia.Controls.Decorator { Child: not null } deco) return FirstInput(deco.Child);
		if (root is Avalonia.Controls.ContentControl cc && cc.Content is Avalonia.Controls.Control inner)
			return FirstInput(inner);
		return null;
	}

	public async System.Threading.Tasks.Task<bool> Confirm(string title, string text, string confirm, bool confirmDestructive = false)
		=> await Show(title, Ui.Paragraph(text, Resources.StringTable.K()),
			(Resources.StringTable.pM(), Resources.StringTable.zI(), Resources.StringTable.O()),
			(confirm, Resources.StringTable.aCl(), confirmDestructive ? Resources.StringTable.bD() : Resources.StringTable.bF())) == Resources.StringTable.aCl();

	// A TextBox-body dialog; returns the trimmed text on confirm, null on cancel/empty. Enter confirms.
	public async System.Threading.Tasks.Task<string> Prompt(string title, string label, string initial, string confirm,
		int maxLength = 40)
	{
		var box = new Avalonia.Controls.TextBox { Text = initial, MaxLength = maxLength };
		box.AttachedToVisualTree += (_, _) => box.SelectAll();
		var body = Ui.Col(6, Ui.Text(label, Resources.StringTable.K(), Resources.StringTable.F()), box);
		var submit = await ShowCore(title, body, stage => box.KeyDown += (_, e) =>
		{
			if (e.Key == Avalonia.Input.Key.Return) stage(Resources.StringTable.aCl());
		}, (Resources.StringTable.pM(), Resources.StringTable.zI(), Resources.StringTable.O()),
			(confirm, Resources.StringTable.aCl(), Resources.StringTable.bF()));
		// A null Text becomes the fallback string so Trim and Length below are always safe.
		var value = box.Text?.Trim() ?? Resources.StringTable.O();
		// Both a cancel and whitespace-only text give null.
		return submit == Resources.StringTable.aCl() && value.Length > 0 ? value : null;
	}

	public void Message(string title, string text)
		=> Show(title, Ui.Paragraph(text, Resources.StringTable.K()),
			(Resources.StringTable.Fp(), Resources.StringTable.FQ(), Resources.StringTable.bF()));

	// A short-lived notification: at most 4 stacked (oldest dropped), a 3s countdown bar, an X to
	// dismiss, and with `open` the whole toast becomes a button.
	public void Toast(string text, string kind = "info", System.Action open = null)
	{
		var icon = kind == Resources.StringTable.aQ() ? Resources.StringTable.H()
			: kind == Resources.StringTable.Bl() ? Resources.StringTable.dv() : Resources.StringTable.cU();
		var tone = kind == Resources.StringTable.aQ() ? Resources.StringTable.ll()
			: kind == Resources.StringTable.Bl() ? Resources.StringTable.dW() : Resources.StringTable.h();
		Avalonia.Controls.Border border = null;
		// 60Hz, so the countdown bar depletes smoothly.
		var tick = new Avalonia.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(16) };
		Avalonia.Controls.Button close = Ui.IconBtn(Resources.StringTable.f(), Resources.StringTable.Bd(), () => Gone(),
			Resources.StringTable.g(), Resources.StringTable.F());
		close.Width = close.Height = 24;
		close.MinHeight = 0;
		close.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
		var badge = new Avalonia.Controls.Border
		{
			Width = 28,
			Height = 28,
			CornerRadius = MidnightLauncher.Design.Tokens.Radius(8),
			Child = Icons.Themed(icon,
				kind == Resources.StringTable.aQ() || kind == Resources.StringTable.Bl() ? tone : Resources.StringTable.fX(),
				15, 2),
			VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
			Background = Brush(kind == Resources.StringTable.aQ() ? Resources.StringTable.lM()
				: kind == Resources.StringTable.Bl() ? Resources.StringTable.gp() : Resources.StringTable.hd())
		};
		var tx = Ui.Paragraph(text);
		tx.Margin = new Avalonia.Thickness(0, 5, 0, 2);
		var content = Ui.Cols(Resources.StringTable.Bi(), badge, tx, close);
		content.ColumnSpacing = 10;
		var signal = new Avalonia.Controls.Border
		{
			Height = 2,
			HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
			VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
			IsHitTestVisible = false
		};
		signal.Bind(Avalonia.Controls.Border.BackgroundProperty,
			signal.GetResourceObservable(tone));
		var card = new Avalonia.Controls.Panel();
		card.Children.Add(new Avalonia.Controls.ScrollViewer
		{
			Content = content,
			MaxHeight = System.Math.Max(240, Host.Bounds.Height - 100),
			HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
			Margin = new Avalonia.Thickness(12, 12, 10, 12)
		});
		card.Children.Add(signal);
		border = Ui.Classes(new Avalonia.Controls.Border { Child = card, Width = 340 }, Resources.StringTable.EP());
		border.Bind(Avalonia.Controls.Border.BoxShadowProperty,
			border.GetResourceObservable(Resources.StringTable.lm()));
		ClipToCorner(border, card);
		var normal = Brush(Resources.StringTable.lN());
		border.Background = normal;
		if (open is not null)
		{
			border.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
			var quiet = Brush(Resources.StringTable.ln());
			border.PointerEntered += (_, _) => border.Background = quiet;
			border.PointerExited += (_, _) => border.Background = normal;
			border.PointerReleased += (_, e) =>
			{
				// Only a left-button release opens; right and middle clicks do nothing.
				if (e.InitialPressMouseButton != Avalonia.Input.MouseButton.Left) return;
				if (e.Source is Avalonia.Visual v &&
				    (ReferenceEquals(v, close) || ReferenceEquals(v.FindAncestorOfType<Avalonia.Controls.Button>(), close)))
					return;
				Gone();
				open.Invoke();
			};
		}

		const double life = 3.0;
		var remaining = life;
		var last = System.DateTime.UtcNow;
		void Gone()
		{
			tick.Stop();
			toasts.Children.Remove(border);
		}

		tick.Tick += (_, _) =>
		{
			var now = System.DateTime.UtcNow;
			// Time is subtracted from the real clock rather than counting ticks, so a late or
			// dropped tick does not stretch the 3s life.
			remaining -= (now - last).TotalSeconds;
			last = now;
			// The bar scales with the border width, e.g. 1.5s left on a 340px toast gives 170px.
			signal.Width = System.Math.Max(0, border.Bounds.Width * remaining / life);
			if (remaining <= 0) Gone();
		};
		border.AttachedToVisualTree += (_, _) =>
		{
			// The clock resets on attach so time spent before the toast appeared is not counted.
			last = System.DateTime.UtcNow;
			tick.Start();
		};
		// Stopping on detach covers toasts removed by the 4-item cap, which never call Gone.
		border.DetachedFromVisualTree += (_, _) => tick.Stop();
		toasts.Children.Add(border);
		// Index 0 is the oldest toast, so the newest four stay.
		while (toasts.Children.Count > 4)
			toasts.Children.RemoveAt(0);
		Ui.FadeIn(border, 10, 180);
	}

	// A theme brush by key; transparent when the application or the key is missing.
	static Avalonia.Media.IBrush Brush(string key)
		=> Avalonia.Application.Current?.Resources.TryGetResource(key, null, out var r) == true &&
		   r is Avalonia.Media.IBrush b
			? b
			: Avalonia.Media.Brushes.Transparent;

	// Clips the child to the border's inner corner (radius minus border thickness) —
	// Avalonia does not clip children to CornerRadius.
	internal static void ClipToCorner(Avalonia.Controls.Border border, Avalonia.Controls.Control child)
	{
		void Sync()
		{
			// Only the top-left radius is used, so all four clip corners take that value;
			// thickness is subtracted so the clip lines up with the border's inside edge.
			var radius = System.Math.Max(0, border.CornerRadius.TopLeft - border.BorderThickness.Left);
			child.Clip = new Avalonia.Media.RectangleGeometry(
				new Avalonia.Rect(child.Bounds.Size), radius, radius);
		}

		// The clip rect is rebuilt on every resize because it stores an absolute size.
		child.SizeChanged += (_, _) => Sync();
		border.PropertyChanged += (_, e) =>
		{
			if (e.Property == Avalonia.Controls.Border.CornerRadiusProperty) Sync();
		};
	}

	// The dim wash behind an anchored card, with a rounded hole over the lit control and an
	// optional top edge below which it starts.
	sealed class BackdropHole : Avalonia.Controls.Control
	{
		readonly Avalonia.Controls.Control hole;
		readonly Avalonia.Visual layer;
		readonly Avalonia.Controls.Control topEdge;

		public BackdropHole(Avalonia.Controls.Control hole, Avalonia.Visual layer, Avalonia.Controls.Control topEdge = null)
		{
			this.hole = hole;
			this.layer = layer;
			this.topEdge = topEdge;
			// The wash never takes clicks; they pass through to the overlay grid, which handles
			// dismissal.
			IsHitTestVisible = false;
		}

		/// <summary>
		/// Redrawing on every layout pass of the lit control keeps the hole over it as it moves.
		/// </summary>
		void OnHoleLayoutUpdated(object sender, System.EventArgs e) => InvalidateVisual();

		protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
		{
			base.OnAttachedToVisualTree(e);
			if (hole is not null) hole.LayoutUpdated += OnHoleLayoutUpdated;
		}

		protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
		{
			// Unsubscribing on detach prevents the lit control's event from keeping this control
			// alive.
			if (hole is not null) hole.LayoutUpdated -= OnHoleLayoutUpdated;
			base.OnDetachedFromVisualTree(e);
		}

		public override void Render(Avalonia.Media.DrawingContext context)
		{
			var area = new Avalonia.Rect(Bounds.Size);
			if (topEdge is not null && topEdge.Bounds.Height > 0 &&
			    topEdge.TranslatePoint(new Avalonia.Point(0, topEdge.Bounds.Height), layer) is { } edge)
			{
				// The wash starts 10px below the bottom of the top row, clamped to this control's
				// height.
				var y = System.Math.Clamp(edge.Y + 10, 0, area.Height);
				area = new Avalonia.Rect(0, y, area.Width, area.Height - y);
			}

			var brush = DialogDimBrush();
			// With no lit control, or one that is unmeasured or outside the layer's tree, the
			// whole area is filled with no hole.
			if (hole is null || hole.Bounds.Width < 1 ||
			    hole.TranslatePoint(default, layer) is not { } origin)
			{
				context.FillRectangle(brush, area);
				return;
			}

			var cut = new Avalonia.Rect(origin, hole.Bounds.Size);
			var radius = hole is Avalonia.Controls.Border b ? b.CornerRadius.TopLeft
				: hole is InstanceBackdrop backdrop ? backdrop.CornerRadius.TopLeft : 0;
			var shape = new Avalonia.Media.CombinedGeometry(Avalonia.Media.GeometryCombineMode.Exclude,
				new Avalonia.Media.RectangleGeometry(area),
				new Avalonia.Media.RectangleGeometry(cut, radius, radius));
			context.DrawGeometry(brush, null, shape);
		}
	}
}
