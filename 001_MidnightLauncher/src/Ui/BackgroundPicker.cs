using AccountSwitching;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MidnightLauncher.Design;
using MidnightLauncher.Pages;
using Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MidnightLauncher.Ui;

// Picks an instance's background: one of the built-in pictures, one of its screenshots, or an image file kept
// for it. Move sets where the picture is focused and how far it is zoomed, on a preview that outlines what the
// hero and a card will show.
public sealed partial class BackgroundPicker
{
	// The panel's width, and the Move preview's width when nothing bounds it.
	const double Width = 560;
	const double MoveWidth = 520;

	readonly string instanceId;
	readonly InstanceBackdrop hero;
	readonly Border card;
	readonly ContentControl content = new();
	Action<string> close;
	string tab;

	// A notice about the last import or removal that failed, shown above the kept files.
	string imageName, imageHint;
	int gen;

	BackgroundPicker (string instanceId, Control lit)
	{
		this.instanceId = instanceId;
		hero = lit as InstanceBackdrop;
		var kind = InstanceBackgrounds.Get (instanceId).Kind;
		// The opening tab follows the stored kind; kept files open on their tab only while they
		// are allowed, else the built-ins show.
		tab = kind == InstanceBackgroundChoice.KindScreenshot ? "shot"
			: kind == InstanceBackgroundChoice.KindCustom && CanUsePc ? "preset"
			: "builtin";
		card = Ui.Classes (new Border { Child = content, Padding = new Thickness (20), Width = Width }, StringTable.gD());
		Overlay.ClipToCorner (card, content);
		card.KeyDown += OnKeyDown;
		Build();
	}

	// Anchors the panel to `anchor`, falling back to `lit`; the anchored overlay hands back its close action.
	public static Task Open (Control anchor, string instanceId, Control lit = null)
	{
		var picker = new BackgroundPicker (instanceId, lit);
		return Overlay.Of (anchor ?? lit).Anchored (picker.card, anchor, lit, close =>
		{
			picker.close = close;
		});
	}

	static bool CanUsePc => App.State?.CanUseCustomBackground == true;

	// Rebuilds the panel around the current tab.
	void Build()
	{
		// Every rebuild raises the generation so a Move still awaiting the picture's size drops
		// its result.
		gen++;
		var shots = InstanceBackgrounds.Screenshots (instanceId, 60);
		// A tab that is no longer offered falls back to the built-in pictures: screenshots when
		// none remain, the kept files when they are not allowed.
		if (tab == "shot" && shots.Count == 0) tab = "builtin";
		if (tab == "preset" && !CanUsePc) tab = "builtin";

		var title = Ui.Text (StringTable.gd(), "headline");
		var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
		bar.Children.Add (Ui.Tab (StringTable.gE(), StringTable.ge(), tab == "builtin", () => SetTab ("builtin"), true));
		if (shots.Count > 0)
			bar.Children.Add (Ui.Tab (StringTable.gF(), StringTable.gf(), tab == "shot", () => SetTab ("shot"), true));
		if (CanUsePc)
			bar.Children.Add (Ui.Tab (StringTable.gG(), StringTable.gg(), tab == "preset", () => SetTab ("preset"), true));

		var head = Ui.Cols ("Auto,*", title, bar);
		head.ColumnSpacing = 12;
		head.MinHeight = 30;

		var body = tab switch
		{
			"shot" => GridCols (shots.Select (ScreenshotCard).ToList()),
			"preset" => KeptTab(),
			_ => GridCols (BuiltIns()),
		};

		var scroll = new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, MaxHeight = 384 };

		var current = InstanceBackgrounds.Get (instanceId);
		// Reset is hidden only when the default is chosen with no focus set and a zoom within
		// 0.001 of 1, so a rounded zoom still counts as unchanged.
		var resetOff = current.Kind == StringTable.gH() && !current.FocusX.HasValue && Math.Abs (current.Zoom - 1.0) < 0.001;
		var reset = resetOff ? null : Ui.Tip (Ui.Btn (StringTable.gh(), null, Reset, "Ghost"), "Reset to default image");
		var move = Ui.Tip (Ui.Btn (StringTable.gi(), null, Frame, "Ghost"), "Move background");
		var done = Ui.Btn (StringTable.gj(), null, Close, "Ghost", "Accent");
		done.Padding = new Thickness (18, 0);
		var tools = Ui.Row (8, reset, move);
		var end = Ui.Cols ("Auto,*,Auto", tools, null, done);
		end.Margin = new Thickness (0, 18, 0, 0);

		var stack = new Grid { RowDefinitions = RowDefinitions.Parse ("Auto,*,Auto") };
		scroll.Margin = new Thickness (0, 16, 0, 0);
		Grid.SetRow (scroll, 1);
		Grid.SetRow (end, 2);
		stack.Children.Add (head);
		stack.Children.Add (scroll);
		stack.Children.Add (end);
		content.Content = stack;
	}

	void SetTab (string key)
	{
		if (tab == key) return;
		tab = key;
		// Changing tab drops the failure notice from the kept-files tab.
		imageName = null;
		Build();
	}

	bool Selected (string kind, string key)
	{
		var c = InstanceBackgrounds.Get (instanceId);
		if (c.Kind != kind) return false;
		// The default has no key: being of its kind is enough.
		if (kind == StringTable.gH()) return true;
		// Built-ins match by id, screenshots and kept files by file name, ignoring case either
		// way.
		return string.Equals (kind == InstanceBackgroundChoice.KindBuiltIn ? c.Id : c.File, key, StringComparison.OrdinalIgnoreCase);
	}

	List<Control> BuiltIns()
	{
		// The instance's default picture leads the list as the default card and is skipped among
		// the built-ins so it shows once.
		var kept = InstanceBackgrounds.DefaultFor (instanceId);
		var cards = new List<Control> { Card (
			InstanceBackgrounds.Picture (kept), StringTable.gL(),
			Ui.Tag (StringTable.gl(), null), Selected (StringTable.gH(), null), ChoseDefault, null, false) };
		foreach (var b in InstanceBackgrounds.BuiltIns)
			if (b.Id != kept.Id
				 && (!b.Id.StartsWith (StringTable.gM(), StringComparison.Ordinal) || Selected (InstanceBackgroundChoice.KindBuiltIn, b.Id)))
				cards.Add (Card (InstanceBackgrounds.Picture (b), b.Name, null, Selected (InstanceBackgroundChoice.KindBuiltIn, b.Id), () => Choose (new InstanceBackgroundChoice { Kind = InstanceBackgroundChoice.KindBuiltIn, Id = b.Id }), null, false));
		return cards;
	}

	void Choose (InstanceBackgroundChoice choice)
	{
		InstanceBackgrounds.Set (instanceId, choice);
		Build();
	}

	// Lays the cards out in up to three columns.
	static Control GridCols (IReadOnlyList<Control> cards)
	{
		var g = new ColumnGrid { MinItemWidth = 150, MaxColumns = 3, Spacing = 12 };
		foreach (var c in cards) g.Children.Add (c);
		return g;
	}

	// One gallery card: the thumbnail button with its badges, and its name below.
	// `corner` holds the card's own controls (a kept file's remove button) at the top-left;
	// `animated` adds a tag at the bottom-left.
	static Control Card (BackdropPicture p, string title, Control tag, bool sel, Action pick, Control corner = null, bool animated = false)
	{
		var shot = new InstanceBackdrop { Placement = BackdropPlacement.Thumb, Still = true, CornerRadius = Tokens.Radius (9) };
		shot.Show (p);
		var face = new Panel();
		face.Children.Add (shot);
		if (animated)
		{
			var when = Ui.Tag (StringTable.gm(), StringTable.gN());
			when.HorizontalAlignment = HorizontalAlignment.Left;
			when.VerticalAlignment = VerticalAlignment.Bottom;
			when.Margin = new Thickness (7);
			face.Children.Add (when);
		}
		if (sel)
		{
			var check = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius (11), Child = Icons.Themed (StringTable.H(), StringTable.gn(), 13, 3), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness (0, 7, 7, 0), IsHitTestVisible = false };
			check.Bind (Border.BackgroundProperty, check.GetResourceObservable (StringTable.gO()));
			face.Children.Add (check);
		}
		if (corner != null)
		{
			corner.HorizontalAlignment = HorizontalAlignment.Left;
			corner.VerticalAlignment = VerticalAlignment.Top;
			corner.Margin = new Thickness (7);
			face.Children.Add (corner);
		}

		var tile = Ui.Tip (Ui.Classes (new Button { Content = face }, StringTable.go()), title);
		if (sel) tile.Classes.Add (StringTable.ES());
		// Clicks are checked against the tile itself so a press on a control inside the face, such
		// as the remove button, does not also pick the card.
		tile.Click += (_, e) => { if (ReferenceEquals (e.Source, tile)) pick(); };
		Square (tile);
		var name = sel ? Ui.Text (title) : Ui.Text (title, StringTable.K());
		name.FontSize = 12.5;
		name.FontWeight = FontWeight.SemiBold;
		Control label = tag != null ? Ui.Row (6, name, tag) : name;
		return Ui.Col (0, tile, Head (label));
	}

	// The name row under a card, its items centred in a fixed 20px band.
	static Control Head (Control card)
	{
		card.VerticalAlignment = VerticalAlignment.Center;
		if (card is Panel cp)
			foreach (Control c in cp.Children)
				c.VerticalAlignment = VerticalAlignment.Center;
		var band = new Grid { Height = 20, Margin = new Thickness (0, 8, 0, 0) };
		band.Children.Add (card);
		return band;
	}

	// Keeps a tile 16:9: height = round(width x 9/16), starting at 93 before the first layout.
	static void Square (Control c)
	{
		c.SizeChanged += (_, e) =>
		{
			var height = Math.Round (e.NewSize.Width * 9 / 16);
			// The height is set only when it is unset or off by more than half a pixel, so setting
			// it does not loop through more size changes; a width of 300 gives a height of 169.
			if (Math.Abs (c.Height - height) > 0.5 || double.IsNaN (c.Height)) c.Height = height;
		};
		// 93 gives the tile a size before its first layout, about a 165px-wide tile at 16:9.
		c.Height = 93;
	}

	Control ScreenshotCard (BackgroundFile shot) => Card (InstanceBackgrounds.Picture (shot), InstanceBackgrounds.When (shot.Time),
		null, Selected (InstanceBackgroundChoice.KindScreenshot, shot.Name), () => Choose (new InstanceBackgroundChoice { Kind = InstanceBackgroundChoice.KindScreenshot, File = shot.Name }), null, false);

	// The kept files: a notice about the last failure, the add tile, then one card per file with a remove button.
	Control KeptTab()
	{
		var visual = new StackPanel { Spacing = 12 };
		if (imageName != null)
		{
			var swatch = new Border { Width = 30, Height = 30, CornerRadius = Tokens.Radius (8), Child = Icons.Themed (StringTable.dv(), StringTable.dW(), 16, 2) };
			swatch.Bind (Border.BackgroundProperty, swatch.GetResourceObservable (StringTable.Ge()));
			var chose = Ui.Text (imageName, StringTable.gP());
			var why = Ui.Text (imageHint ?? StringTable.O(), StringTable.E(), "Ghost");
			chose.TextTrimming = why.TextTrimming = TextTrimming.CharacterEllipsis;
			var words = Ui.Col (2, chose, why);
			words.VerticalAlignment = VerticalAlignment.Center;
			var row = Ui.Cols ("Auto,*", swatch, words);
			row.ColumnSpacing = 12;
			var box = new Border { Child = row, Height = 52, Padding = new Thickness (11, 0), CornerRadius = Tokens.Radius (10), BorderThickness = new Thickness (1) };
			box.Bind (Border.BackgroundProperty, box.GetResourceObservable (StringTable.gp()));
			box.Bind (Border.BorderBrushProperty, box.GetResourceObservable (StringTable.gQ()));
			visual.Children.Add (box);
		}
		var cards = new List<Control> { AddInRow() };
		foreach (var p in InstanceBackgrounds.Kept (instanceId))
		{
			var btn = Ui.IconBtnAsync (StringTable.Er(), StringTable.gq(), () => Pc_Kept (p), StringTable.gN(), "Ghost");
			btn.Click += (_, e) => e.Handled = true;   // the press mustn't also land in the card beneath
			btn.Width = btn.Height = 26;
			btn.MinHeight = 0;
			btn.CornerRadius = Tokens.Radius (7);
			cards.Add (Card (InstanceBackgrounds.Picture (p), Path.GetFileNameWithoutExtension (p.Name),
				null, Selected (InstanceBackgroundChoice.KindCustom, p.Name), () => Choose (new InstanceBackgroundChoice { Kind = InstanceBackgroundChoice.KindCustom, File = p.Name }), btn, p.Animated));
		}
		visual.Children.Add (GridCols (cards));
		return visual;
	}

	// The "Add" tile that leads the kept files, sized like its neighbours.
	Control AddInRow()
	{
		var tile = Ui.Col (8, Icons.Styled (StringTable.gg(), 18, 2), ActionExtensions.Apply (Ui.Text (StringTable.gR()), t => { t.FontSize = 12.5; t.FontWeight = FontWeight.SemiBold; }));
		tile.HorizontalAlignment = HorizontalAlignment.Center;
		tile.VerticalAlignment = VerticalAlignment.Center;
		foreach (Control c in tile.Children) c.HorizontalAlignment = HorizontalAlignment.Center;
		var wide = Ui.Classes (new Button { Content = tile }, StringTable.go());
		wide.Click += async (_, __) => await Pc_Import();
		Square (wide);
		var caption = Ui.Text (StringTable.gr(), StringTable.E());
		caption.FontSize = 12.5;
		return Ui.Col (0, wide, Head (caption));
	}

	async Task Pc_Import()
	{
		var storage = TopLevel.GetTopLevel (card)?.StorageProvider;
		if (storage is null) return;
		IReadOnlyList<IStorageFile> picks;
		picks = await storage.OpenFilePickerAsync (new FilePickerOpenOptions
		{
			Title = StringTable.gR(),
			AllowMultiple = false,
			FileTypeFilter = new[] { new FilePickerFileType (StringTable.aBb()) { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.apng" } } },
		});
		// A pick with no local path, or a cancelled picker, does nothing.
		var path = picks.Count > 0 ? picks[0].TryGetLocalPath() : null;
		if (path is null) return;
		// Keeping the file was refused; say so above the kept files.
		var (saved, _) = await InstanceBackgrounds.KeepAsync (instanceId, path);
		// A refused file leaves the current choice alone and only shows the notice.
		if (saved is null)
		{
			imageName = Path.GetFileName (path) + StringTable.aBk();
			imageHint = StringTable.aBL();
			Build();
			return;
		}
		imageName = null;
		Choose (new InstanceBackgroundChoice { Kind = InstanceBackgroundChoice.KindCustom, File = saved });
	}

	async Task Pc_Kept (BackgroundFile p)
	{
		if (!await InstanceBackgrounds.ForgetAsync (instanceId, p.Name))
		{
			imageName = Path.GetFileNameWithoutExtension (p.Name) + StringTable.aBl();
			imageHint = StringTable.aBM();
			Build();
			return;
		}
		imageName = null;
		// With the last kept file gone the tab would be empty, so the panel returns to the
		// built-ins.
		if (InstanceBackgrounds.Kept (instanceId).Count == 0) tab = "builtin";
		Build();
	}

	/// <summary>
	/// The hero's live size is used only when the lit control is a hero with a laid-out size;
	/// otherwise the standard hero size stands in.
	/// </summary>
	Size MoveTarget() => hero is {Placement: BackdropPlacement.Hero} && hero.Bounds.Width > 0 && hero.Bounds.Height > 0
		? hero.Bounds.Size
		: InstanceView.HeroPictureSize();

	/// <summary>
	/// Likewise, a card's live size is used only when the lit control is a laid-out card, else the
	/// standard card shape.
	/// </summary>
	Size MoveCardTarget() => hero is {Placement: BackdropPlacement.Card} && hero.Bounds.Width > 0 && hero.Bounds.Height > 0
		? hero.Bounds.Size
		: PictureCard.PictureShape;

	// Enter closes the panel.
	void OnKeyDown (object _, KeyEventArgs e)
	{
		// Enter does nothing until the overlay has handed over its close action.
		if (e.Key != Key.Enter || close == null) return;
		close (StringTable.gS());
		e.Handled = true;
	}

	void Reset()
	{
		InstanceBackgrounds.Reset (instanceId);
		tab = "builtin";
		Build();
	}

	void Frame() => _ = Pc_Preset();

	void Close() => close?.Invoke (StringTable.gS());

	void ChoseDefault() => Choose (new InstanceBackgroundChoice());

	// The Move preview: the picture with the hero's and a card's crops outlined and tagged, and a thumb at the
	// focus point. Pressing or dragging moves the focus; releasing commits it.
	sealed partial class PreviewPanel : Panel
	{
		const double PreviewCrop = 104;
		const double PreviewGap = 6;

		// The new focus (0..1 on both axes) and whether the move is finished.
		public event Action<double, double, bool> Moved;

		readonly InstanceBackdrop backdrop = new() { Placement = BackdropPlacement.Thumb, Still = true };
		readonly Border heroFrame = Arrow (StringTable.EJ());
		readonly Border cardFrame = Arrow (StringTable.h());
		readonly Border heroTag = Target (StringTable.aBg(), StringTable.EJ());
		readonly Border cardTag = Target (StringTable.aBH(), StringTable.fX());
		readonly Border thumb;
		readonly Size aspect;
		readonly Func<Size> viewportSize;
		readonly Func<Size> cardSize;
		double focusX = 0.5, focusY = 0.5, zoom = 1;
		bool dragging;

		public PreviewPanel (BackdropPicture picture, Size aspect, Func<Size> viewportSize, Func<Size> cardSize)
		{
			// A zero or negative size would make the crop maths divide by zero, so 16:9 stands in.
			this.aspect = aspect.Width > 0 && aspect.Height > 0 ? aspect : new Size (16, 9);
			this.viewportSize = viewportSize;
			this.cardSize = cardSize;
			// The preview always shows the whole picture unzoomed and centred; only the outlines
			// and thumb move with the focus.
			backdrop.Show (picture with {FocusX = 0.5, FocusY = 0.5, Zoom = 1});
			backdrop.CornerRadius = Tokens.Radius (10);
			thumb = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius (11), BorderThickness = new Thickness (2), IsHitTestVisible = false };
			thumb.Bind (Border.BorderBrushProperty, thumb.GetResourceObservable (StringTable.EJ()));
			thumb.BoxShadow = BoxShadows.Parse (StringTable.aBh());
			Children.Add (backdrop);
			Children.Add (heroFrame);
			Children.Add (cardFrame);
			Children.Add (heroTag);
			Children.Add (cardTag);
			Children.Add (thumb);
			Background = Brushes.Transparent;
			Cursor = new Cursor (StandardCursorType.Cross);
			PointerPressed += OnPress;
			PointerMoved += OnMove;
			PointerReleased += OnRelease;
		}

		// An outline in the given theme colour.
		static Border Arrow (string color)
		{
			var b = new Border { BorderThickness = new Thickness (2), CornerRadius = Tokens.Radius (10), IsHitTestVisible = false };
			b.Bind (Border.BorderBrushProperty, b.GetResourceObservable (color));
			return b;
		}

		// A small label naming an outline, its text in the given theme colour.
		static Border Target (string text, string foreground)
		{
			var label = new TextBlock {Text = text, FontSize = 11, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center};
			label.Bind (TextBlock.ForegroundProperty, label.GetResourceObservable (foreground));
			var folder = new Border { Child = label, Padding = new Thickness (6, 0), Height = 18, CornerRadius = Tokens.Radius (5), IsHitTestVisible = false };
			folder.Bind (Border.BackgroundProperty, folder.GetResourceObservable (StringTable.fy()));
			return folder;
		}

		public void SetFocus (double x, double y, double z)
		{
			focusX = x;
			focusY = y;
			zoom = z;
			InvalidateArrange();
		}

		// The point's position on the whole preview (0..1 across both axes), clamped onto it.
		void At (Point at, bool commit)
		{
			var rect = Preview (Bounds.Size);
			// Positions are measured against the picture's rect, not the whole panel, so a press
			// in the margin still lands on the nearest edge at 0 or 1.
			var x = Math.Clamp ((at.X - rect.X) / rect.Width, 0, 1);
			var y = Math.Clamp ((at.Y - rect.Y) / rect.Height, 0, 1);
			Moved?.Invoke (x, y, commit);
		}

		// The picture's rect on a panel of the given size: its own shape, as large as fits, centred.
		Rect Preview (Size size)
		{
			var scale = Math.Min (size.Width / aspect.Width, size.Height / aspect.Height);
			var width = Math.Floor (aspect.Width * scale);
			var height = Math.Floor (aspect.Height * scale);
			return new Rect (Math.Round ((size.Width - width) / 2), Math.Round ((size.Height - height) / 2), width, height);
		}

		// The preview's height for a width: the picture's shape, but never under PreviewCrop, so a
		// wide panorama still leaves room for the outlines and their tags.
		double Shape (double width) => Math.Max (PreviewCrop, Math.Floor (width * aspect.Height / aspect.Width));

		// What a target of the given size shows of the picture, placed on the preview.
		Rect Shown (Rect preview, Size at, BackdropPlacement where)
		{
			// The crop is returned as fractions of the picture (0..1), so it is scaled by the
			// preview rect and rounded to whole pixels; widths and heights are floored at 0 so a
			// crop outside the picture yields an empty rect.
			var shown = InstanceBackdrop.Shown (at, aspect, focusX, focusY, zoom, where);
			var left = Math.Round (preview.X + shown.X * preview.Width);
			var top = Math.Round (preview.Y + shown.Y * preview.Height);
			var right = Math.Round (preview.X + shown.Right * preview.Width);
			var bottom = Math.Round (preview.Y + shown.Bottom * preview.Height);
			return new Rect (left, top, Math.Max (0, right - left), Math.Max (0, bottom - top));
		}

		// A tag's spot: a corner inside its outline, else just outside it, else beside the other tag, trying
		// first to stay clear of the thumb, the other tag and the other outline's edge.
		static Rect At (Rect frame, Size tag, Rect bounds, Rect backdrop, Rect? occupied, Rect avoid, params PlacementSide[] order)
		{
			var inside = new List<Rect>();
			var outside = new List<Rect>();
			// Each side in `order` gives one spot just inside a corner of the outline and one just
			// outside its top or bottom edge; RightOfAnchorMirrored and BelowAnchor take the right
			// corner, AboveAnchor and BelowAnchor the bottom.
			foreach (var side in order)
			{
				var right = side is PlacementSide.RightOfAnchorMirrored or PlacementSide.BelowAnchor;
				var below = side is PlacementSide.AboveAnchor or PlacementSide.BelowAnchor;
				inside.Add (Fit (new Rect (right ? frame.Right - PreviewGap - tag.Width : frame.X + PreviewGap,
					below ? frame.Bottom - PreviewGap - tag.Height : frame.Y + PreviewGap,
					tag.Width, tag.Height), bounds));
				outside.Add (Fit (new Rect (right ? frame.Right - tag.Width : frame.X,
					below ? frame.Bottom + 4 : frame.Y - 4 - tag.Height,
					tag.Width, tag.Height), bounds));
			}
			var nearOccupied = new List<Rect>();
			if (occupied is { } taken)
			{
				foreach (var y in new[] { taken.Y - 4 - tag.Height, taken.Bottom + 4 })
				{
					nearOccupied.Add (Fit (new Rect (taken.Right - tag.Width, y, tag.Width, tag.Height), bounds));
					nearOccupied.Add (Fit (new Rect (taken.X, y, tag.Width, tag.Height), bounds));
				}
			}
			var allowed = frame.Deflate (5);
			// Three pixels of margin keep the two tags from touching, not only from overlapping.
			bool IsOutsideOccupied (Rect r) => occupied is not { } other || !r.Inflate (3).Intersects (other);
			bool IsFreeSpot (Rect r) => IsOutsideOccupied (r) && !r.Intersects (avoid)
				&& (!r.Intersects (backdrop) || backdrop.Deflate (3).Contains (r));
			// The steps loosen in order: inside and clear of everything, then outside and clear,
			// then dropping the thumb and the other outline, then anywhere off the other tag, and
			// last beside it. The first spot that passes wins, so the order of `order` decides
			// ties.
			var steps = new (List<Rect>, Func<Rect, bool>)[]
			{
				(inside, r => allowed.Contains (r) && IsFreeSpot (r)),
				(outside, r => !r.Intersects (frame) && IsFreeSpot (r)),
				(inside, r => allowed.Contains (r) && IsOutsideOccupied (r)),
				(outside, r => !r.Intersects (frame) && IsOutsideOccupied (r)),
				(inside, IsOutsideOccupied),
				(outside, IsOutsideOccupied),
				(nearOccupied, IsOutsideOccupied),
			};
			foreach (var (spots, fits) in steps)
				foreach (var spot in spots)
					if (fits (spot)) return spot;
			// When nothing passes, the first inside spot is used even if it overlaps, so there
			// must always be at least one side in `order`.
			return inside[0];
		}

		// Keeps a spot on the preview, a gap inside its edge when there is room for one.
		static Rect Fit (Rect at, Rect bounds)
		{
			// The gap is kept only when the preview is wider and taller than the tag by two gaps;
			// otherwise the tag is clamped to the bare edge. Math.Max keeps the clamp range valid
			// when the tag is larger than the preview.
			var pad = bounds.Width >= at.Width + 2 * PreviewGap && bounds.Height >= at.Height + 2 * PreviewGap ? bounds.Deflate (PreviewGap) : bounds;
			var x = Math.Clamp (at.X, pad.X, Math.Max (pad.X, pad.Right - at.Width));
			var y = Math.Clamp (at.Y, pad.Y, Math.Max (pad.Y, pad.Bottom - at.Height));
			return new Rect (Math.Round (x), Math.Round (y), at.Width, at.Height);
		}

		protected override Size ArrangeOverride (Size finalSize)
		{
			var preview = Preview (finalSize);
			backdrop.Arrange (preview);
			var hero = Shown (preview, viewportSize(), BackdropPlacement.Hero);
			var card = Shown (preview, cardSize(), BackdropPlacement.Card);
			heroFrame.Arrange (hero);
			cardFrame.Arrange (card);
			var left = preview.X + focusX * preview.Width;
			var top = preview.Y + focusY * preview.Height;
			// The 22px thumb is centred on the focus but clamped inside the preview. For a focus
			// at 0, left - 11 falls before preview.X, so the thumb sits flush with the left edge
			// rather than half off it.
			var thumbRect = new Rect (Math.Round (Math.Clamp (left - 11, preview.X, preview.Right - 22)),
				Math.Round (Math.Clamp (top - 11, preview.Y, preview.Bottom - 22)), 22, 22);
			// The hero tag is placed first with nothing to avoid but the thumb; the card tag is
			// then placed around it, so this order must stay.
			var heroSpot = At (hero, heroTag.DesiredSize, preview, card, null, thumbRect,
				PlacementSide.RightOfAnchor, PlacementSide.RightOfAnchorMirrored, PlacementSide.AboveAnchor, PlacementSide.BelowAnchor);
			var cardSpot = At (card, cardTag.DesiredSize, preview, hero, heroSpot, thumbRect,
				PlacementSide.BelowAnchor, PlacementSide.AboveAnchor, PlacementSide.RightOfAnchorMirrored, PlacementSide.RightOfAnchor);
			heroTag.Arrange (heroSpot);
			cardTag.Arrange (cardSpot);
			thumb.Arrange (thumbRect);
			return finalSize;
		}

		protected override Size MeasureOverride (Size availableSize)
		{
			// Children are measured unbounded so the tags' DesiredSize is ready for placement in
			// ArrangeOverride.
			foreach (Control child in Children) child.Measure (Size.Infinity);
			// With no width limit the preview falls back to MoveWidth; its height follows the
			// picture's shape and is then cut to the height on offer, floored to whole pixels.
			var width = double.IsInfinity (availableSize.Width) ? MoveWidth : availableSize.Width;
			var height = Shape (width);
			if (!double.IsInfinity (availableSize.Height)) height = Math.Min (height, Math.Floor (availableSize.Height));
			return new Size (width, Math.Max (0, height));
		}

		// Pressing and dragging move the focus; releasing commits it.
		void OnPress (object _, PointerPressedEventArgs e)
		{
			dragging = true;
			e.Pointer.Capture (this);
			At (e.GetPosition (this), false);
		}

		void OnMove (object _, PointerEventArgs e) { if (dragging) At (e.GetPosition (this), false); }

		void OnRelease (object _, PointerReleasedEventArgs e)
		{
			if (!dragging) return;
			dragging = false;
			e.Pointer.Capture (null);
			At (e.GetPosition (this), true);
		}

		enum PlacementSide
		{
			RightOfAnchor = 0,
			RightOfAnchorMirrored = 1,
			AboveAnchor = 2,
			BelowAnchor = 3,
		}
	}

	// Move: the picture's focus point and zoom, on a preview of what the hero and a card will show. Dragging
	// moves the picture live and saves on release; Done saves and closes, Back returns to the gallery.
	async Task Pc_Preset()
	{
		// Raising the generation here marks this Move view as the latest; any Build in the
		// meantime raises it again.
		var workGen = ++gen;
		var choice = InstanceBackgrounds.Resolve (instanceId);
		var size = await InstanceBackdrop.SizeOf (choice) ?? new Size (16, 9);   // the picture's own, else 16:9
		// SizeOf is awaited, so the panel may have been rebuilt while it ran; building the Move
		// view then would replace the newer content.
		if (workGen != gen) return; // the panel was rebuilt meanwhile
		var current = InstanceBackgrounds.Get (instanceId);
		var focusX = choice.FocusX;
		var focusY = choice.FocusY;
		var zoom = choice.Zoom;
		var title = Ui.Text (StringTable.gi(), "headline");
		Slider zoomSlider = null;
		TextBlock zoomLabel = null;
		var preview = new PreviewPanel (choice, size, MoveTarget, MoveCardTarget);
		var reset = Ui.Tip (Ui.Btn (StringTable.aBm(), null, ResetFrame, "Ghost"), "Reset to default image");
		var head = Ui.Cols ("Auto,*", title, reset);
		head.MinHeight = 30;
		preview.Moved += OnFocusMoved;

		zoomSlider = new Slider { Minimum = 100, Maximum = 200, Value = Math.Round (zoom * 100), SmallChange = 5, LargeChange = 10, VerticalAlignment = VerticalAlignment.Center };
		zoomLabel = new TextBlock { Text = $"{Math.Round (zoom * 100)}{StringTable.eD()}", TextAlignment = TextAlignment.Center, FontWeight = FontWeight.SemiBold, FontSize = 12.5 };
		var amountBox = Ui.Classes (new Border { Child = zoomLabel, MinWidth = 52, Height = 28, Padding = new Thickness (8, 0), CornerRadius = Tokens.Radius (7) }, StringTable.dh());
		zoomSlider.PropertyChanged += (_, p) =>
		{
			if (p.Property != RangeBase.ValueProperty) return;
			// The slider value is a percent from 100 to 200, so zoom runs 1.0 to 2.0; 137.4 rounds
			// to 137 and gives zoom 1.37.
			zoom = Math.Round (zoomSlider.Value) / 100.0;
			zoomLabel.Text = $"{Math.Round (zoom * 100)}{StringTable.eD()}";
			ApplyFrame (false);
		};
		// Handling both routes with handledEventsToo commits when the thumb is released, since the
		// slider may mark the release handled itself.
		zoomSlider.AddHandler (InputElement.PointerReleasedEvent, (_, __) => ApplyFrame (true), RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
		// Keyboard changes commit on key up, so holding an arrow key moves the picture live but
		// saves once.
		zoomSlider.KeyUp += (_, __) => ApplyFrame (true);
		var zoomRow = Ui.Cols ("Auto,*,Auto", Ui.Text (StringTable.aBN(), StringTable.K()), zoomSlider, amountBox);
		zoomRow.ColumnSpacing = 12;
		zoomRow.Margin = new Thickness (0, 14, 0, 0);

		// Back rebuilds the gallery, which also raises the generation and so stales any Move still
		// loading.
		var back = Ui.Btn (StringTable.aBb(), StringTable.JL(), Build, "Ghost");
		var done = Ui.Btn (StringTable.gj(), null, Finish, "Ghost", "Accent");
		done.Padding = new Thickness (18, 0);
		var end = Ui.Cols ("Auto,*,Auto", back, null, done);
		end.Margin = new Thickness (0, 18, 0, 0);
		preview.Margin = new Thickness (0, 16, 0, 0);

		var stack = new Grid { RowDefinitions = RowDefinitions.Parse (StringTable.I()) };
		Grid.SetRow (preview, 1);
		Grid.SetRow (zoomRow, 2);
		Grid.SetRow (end, 3);
		stack.Children.Add (head);
		stack.Children.Add (preview);
		stack.Children.Add (zoomRow);
		stack.Children.Add (end);
		content.Content = stack;
		preview.SetFocus (focusX, focusY, zoom);

		// Shows the frame on the preview and the hero; a commit also saves it.
		void ApplyFrame (bool commit)
		{
			preview.SetFocus (focusX, focusY, zoom);
			// The hero is framed on every change, committed or not, so it follows a drag live.
			hero?.Frame (focusX, focusY, zoom);
			if (commit)
			{
				// Only the focus and zoom are written over the stored choice read when Move
				// opened; its kind and file stay as they were.
				current.FocusX = focusX;
				current.FocusY = focusY;
				current.Zoom = zoom;
				InstanceBackgrounds.Set (instanceId, current);
			}
		}

		void ResetFrame()
		{
			focusX = 0.5;
			focusY = 0.5;
			zoom = 1;
			// Setting the slider raises its change handler, which reapplies the frame uncommitted
			// before the commit that follows.
			if (zoomSlider != null) zoomSlider.Value = 100;
			ApplyFrame (true);
		}

		void OnFocusMoved (double x, double y, bool commit)
		{
			focusX = x;
			focusY = y;
			ApplyFrame (commit);
		}

		void Finish()
		{
			ApplyFrame (true);
			close?.Invoke (StringTable.gS());
		}
	}
}
