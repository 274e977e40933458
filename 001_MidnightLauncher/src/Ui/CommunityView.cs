/*
 * Shows the launcher's community area: the news feed, post detail and compose dialogs, player
 * profiles and player search, all built in code from the shared Ui helpers. Every server call goes
 * through CallAsync, which needs a signed-in session, and most entry points wrap their work in
 * RunSafeAsync so any failure becomes an overlay message instead of an exception. The feed and
 * post views pass refresh callbacks into one another, so saving, pinning or deleting a post can
 * rebuild the list that opened it. Cosmetic previews in the profile inventory load their textures
 * in the background, and spin animations are fetched once per URL and shared through a static task
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AccountSwitching;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Midnight.Launcher;
using Midnight.Launcher.Services;
using MidnightLauncher.Design;
using MidnightLauncher.Pages;
using Resources;

namespace MidnightLauncher.Ui;

// Community: newsfeed posts (markdown-rendered) and player profile pages.
public static class CommunityView
{
	/// <summary>
	/// Each entry is an id, a display label and an icon name. The first entry is the default
	/// category for new posts and the fallback for unknown ids in CategoryLabel and CategoryIcon.
	/// </summary>
	private static readonly (string Id, string Label, string Icon)[] Categories =
	{
		(StringTable.eE(), StringTable.ee(), StringTable.cN()), (StringTable.HX(), StringTable.Hx(), StringTable.HY()),
		(StringTable.aS(), StringTable.Hy(), StringTable.cU()), (StringTable.HZ(), StringTable.Hz(), StringTable.Cn()),
		(StringTable.hA(), StringTable.ha(), StringTable.ao())
	};

	// caching the Task dedupes simultaneous and repeated requests for the same animation
	private static readonly Dictionary<string, Task<CapeAnimation>> AnimationCache = new();

	/// <summary>
	/// Returns "" when the node, the key or the value is missing, so callers can test Length
	/// instead of null. A value that exists but is not a JSON string still throws from GetValue.
	/// </summary>
	private static string Str(JsonNode n, string p) => n?[p]?.GetValue<string>() ?? "";

	/// Community API call; needs a signed-in session.
	private static async Task<JsonObject> CallAsync(string action, object body) =>
		(await (App.State.Services ?? throw new InvalidOperationException("Sign in")).CommunityAsync(action, body, default)).AsObject();

	/// run a community action; on failure show its error
	private static async Task RunSafeAsync(Func<Task> p)
	{
		// Every exception is caught, including the InvalidOperationException that CallAsync throws
		// when signed out. Callers such as OpenPost and Profile therefore never fault their
		// returned task; the user sees the message instead.
		try { await p(); }
		catch (Exception ex) { Overlay.Current.Message("Community", ex.Message); }
	}

	// render a Date.now()-ms epoch as a human local date
	internal static string FormatUnixTime(long p) => DateTimeOffset.FromUnixTimeMilliseconds(p).ToLocalTime()
		.ToString("d MMM yyyy HH:mm", CultureInfo.InvariantCulture);

	// -- helpers ----------------------------------------------------------------------------------
	internal static Control BuildInfoCard(string value, string caption) // value + caption card
	{
		// The value is the prominent line and the caption the smaller line beneath it. The caption
		// is ellipsized so long captions keep the card's width.
		var label = Ui.T(value, StringTable.dU());
		var text = Ui.T(caption, StringTable.E(), StringTable.F());
		text.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
		return Ui.Classes(new Border { Child = Ui.Col(2, label, text), Padding = new Thickness(12) }, StringTable.BF());
	}

	/// <summary>
	/// FirstOrDefault on a value-tuple array returns a default tuple whose Label is null when no id
	/// matches, so the ?? supplies the first category's label. For example, an unknown id "x" gives
	/// the label of the first entry.
	/// </summary>
	private static string CategoryLabel(string p) =>
		Categories.FirstOrDefault(k => k.Id == p).Label ?? StringTable.ee();

	/// <summary>
	/// Same fallback as CategoryLabel: an unmatched id yields a default tuple with a null Icon,
	/// replaced by the first category's icon.
	/// </summary>
	private static string CategoryIcon(string p) => Categories.FirstOrDefault(k => k.Id == p).Icon ?? StringTable.cN();

	private static Control LeadRow(string p, bool q) // the lead: the category and a "Pinned" flag when set
	{
		// The row always starts with the category label; the pin icon and text are appended only
		// when the flag is set.
		var row = Ui.Row(6, Ui.T(CategoryLabel(p), StringTable.Cn(), StringTable.E()));
		if (q) row.Children.Add(Ui.Row(4, Icons.Themed(StringTable.Ho(), StringTable.BW(), 11, 2), Ui.T(" Pinned", StringTable.Cn(), StringTable.E())));
		// Centering runs after both children are added so the icon row and the text share a
		// baseline.
		foreach (var child in row.Children) child.VerticalAlignment = VerticalAlignment.Center;
		return row;
	}

	// strip markdown + collapse whitespace so a post body reads as a one-line preview
	private static string PlainPreview(string p) => System.Text.RegularExpressions.Regex.Replace(
		System.Text.RegularExpressions.Regex.Replace(
			System.Text.RegularExpressions.Regex.Replace(
				System.Text.RegularExpressions.Regex.Replace(p ?? "", @"!\[[^\]]*\]\([^)]*\)", ""), @"\[([^\]]*)\]\([^)]*\)", "$1"),
				@"[#*_`>~-]+", ""), @"\s+", " ").Trim();

	// -- views ------------------------------------------------------------------------------------
	public static Task Feed(ContentControl host) => Feed(host, true);

	/// the newsfeed: a card with an optional heading, the "New post" button for publishers and the post list
	public static async Task Feed(ContentControl host, bool heading)
	{
		// The list is filled in three stages: a sign-in hint or placeholder skeletons first, then
		// either post cards or an error with a retry button.
		var list = Ui.Col(2);
		// The button exists only for accounts allowed to publish. Its callback reopens this same
		// feed after a post is saved, so the new post appears.
		var add = App.State.CanPublishNews ? Ui.Btn("New post", StringTable.Cv(), () => Compose(() => Feed(host, heading)), StringTable.F(), StringTable.ge()) : null;
		var header = heading
			? (Control)Ui.Cols("*,Auto", ActionExtensions.Apply(Ui.T(StringTable.Hy(), StringTable.Ba()), t => t.VerticalAlignment = VerticalAlignment.Center), add)
			: add;
		// Only the heading layout produces a Grid; without a heading the header is the lone button
		// or null, and no spacing is set.
		if (header is Grid row) { row.ColumnSpacing = 12; row.MinHeight = 30; }
		host.Content = Ui.Card(Ui.Col(10, header, list), 16, StringTable.BG());
		// Checked before any request, because CallAsync would throw without a session; the method
		// returns early and no skeletons are shown.
		if (App.State.Services == null)
		{
			list.Children.Add(Ui.Margin(Ui.P("Sign in to filter the feed by tags or sorting.", StringTable.K(), StringTable.F()), 0, 2, 0, 4));
			return;
		}

		// Two placeholder rows with shrinking bar widths: the first row's bars are 150 and 190
		// wide, the second's 120 and 150.
		for (var i = 0; i < 2; i++)
		{
			var lines = Ui.Col(8, Ui.Skeleton(150 - i * 30, 11, 4), Ui.Skeleton(190 - i * 40, 9, 4));
			lines.VerticalAlignment = VerticalAlignment.Center;
			var r = Ui.Cols("Auto,*", Ui.Skeleton(48, 48, 8), lines);
			r.ColumnSpacing = 12;
			r.Margin = new Thickness(8, 6);
			list.Children.Add(r);
		}

		try
		{
			var feed = await CallAsync(StringTable.aBW(), new { });
			var posts = feed[StringTable.aBw()] as JsonArray ?? new JsonArray();
			// Clearing here removes the skeleton rows only once the response has arrived.
			list.Children.Clear();
			foreach (var post in posts)
			{
				var id = Str(post, "id");
				// A missing or non-numeric createdAt becomes 0, and PostCard leaves out the date
				// for any value of 0 or less.
				long created = post?["createdAt"] is JsonValue val && val.TryGetValue<long>(out var ms) ? ms : 0;
				// The id is captured per post so each card's click opens its own post; the refresh
				// callback rebuilds this feed with the same heading setting.
				list.Children.Add(PostCard(Str(post, "title"), Str(post, "author"), () => OpenPost(id, () => Feed(host, heading)),
					Str(post, "category"), post?["pinned"]?.GetValue<bool>() ?? false, Str(post, "content"), created));
			}

			if (posts.Count == 0)
				list.Children.Add(Ui.Margin(Ui.P("Nobody has reached the leaderboard yet.", StringTable.K(), StringTable.F()), 0, 2, 0, 4));
		}
		catch (Exception ex)
		{
			list.Children.Clear();
			// Server-side errors keep their own text; any other failure shows a generic line. The
			// retry button reruns the whole Feed call.
			list.Children.Add(Ui.P(ex is ServicesException ? ex.Message : "Could not load community data", StringTable.K(), StringTable.F()));
			list.Children.Add(ActionExtensions.Apply(Ui.Btn(StringTable.yJ(), StringTable.bz(), () => Feed(host, heading), StringTable.F()), b => b.HorizontalAlignment = HorizontalAlignment.Left));
		}
	}

	// a feed card: the kind's icon as thumbnail, the title with date (and pin when pinned) and a
	// one-line markdown preview beneath
	public static Button PostCard(string title, string author, Action open,
		string kind = "update", bool pinned = false, string text = null, long created = 0)
	{
		// The thumbnail is the category's icon, not an image from the post.
		var thumb = Ui.Classes(new Border
		{
			Width = 48, Height = 48, CornerRadius = Tokens.Radius(8),
			Child = Icons.Themed(CategoryIcon(kind), StringTable.fx(), 20, 2), VerticalAlignment = VerticalAlignment.Top
		}, StringTable.BF());
		var head = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, FontWeight = FontWeight.SemiBold };
		// Formatted the same way as FormatUnixTime, with an invariant culture so month names stay
		// English regardless of system locale.
		var date = created <= 0 ? "" : DateTimeOffset.FromUnixTimeMilliseconds(created).ToLocalTime()
			.ToString("d MMM yyyy HH:mm", CultureInfo.InvariantCulture);
		// Either child can be null, so the stamp can hold the pin, the date, both or nothing.
		var stamp = Ui.Row(6, pinned ? Icons.Themed(StringTable.Ho(), StringTable.BW(), 11, 2) : null, date.Length > 0 ? Ui.T(date, StringTable.E(), StringTable.F()) : null);
		foreach (var child in stamp.Children) child.VerticalAlignment = VerticalAlignment.Center;
		stamp.VerticalAlignment = VerticalAlignment.Top; stamp.Margin = new Thickness(0, 1, 0, 0); // optical: nudge the date down a shade
		// text column: title | stamp on the header row, preview beneath
		var head2 = Ui.Cols("*,Auto", head, stamp);
		head2.ColumnSpacing = 10;
		var clean = PlainPreview(text ?? "");
		// When the markdown strips to nothing, the preview falls back to "category · author".
		var preview = Ui.Classes(new TextBlock { Text = clean.Length > 0 ? clean : CategoryLabel(kind) + " · " + author, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis }, StringTable.K(), StringTable.F());
		var body = Ui.Col(3, head2, preview);
		body.VerticalAlignment = VerticalAlignment.Center;

		var inner = Ui.Cols("Auto,*", thumb, body);
		inner.ColumnSpacing = 12;
		var button = new Button { Content = inner, Padding = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Left, HorizontalContentAlignment = HorizontalAlignment.Stretch };
		// The tooltip shows the full title, since the heading is trimmed to two lines.
		var result = Ui.Tip(Ui.Classes(button, StringTable.i()), title); result.Click += (_, _) => open();
		return result;
	}

	public static Task Compose(Action refresh) => Compose(refresh, null);

	/// a compose form with a live text preview; with an existing post, prefilled and editable
	public static Task Compose(Action refresh, JsonObject editing)
	{
		// Errors from building or submitting the dialog surface as an overlay message through
		// RunSafeAsync.
		return RunSafeAsync(() => ShowComposeAsync(refresh, editing));
	}

	private static Control FieldRow(string p, Control q)
	{
		// A fixed 80-unit label width lines up the controls of every option row.
		var k = Ui.T(p, StringTable.K(), StringTable.F()); k.Width = 80; k.VerticalAlignment = VerticalAlignment.Center;
		q.VerticalAlignment = VerticalAlignment.Center; q.HorizontalAlignment = HorizontalAlignment.Left;
		return Ui.Cols("Auto,*", k, q);
	}

	/// the compose dialog: title, markdown body with preview, category chips, up to three images and the flags
	private static async Task ShowComposeAsync(Action refresh, JsonObject editing)
	{
		// Filled in by the overlay when the dialog is shown. Cancel reports null through it and a
		// successful save reports "postNews"; before ShowCore runs it is still null, hence the ?.
		// calls.
		Action<string> statusSink = null;
		// With no post being edited, Str returns "" for every field, so each input starts empty.
		var title = new TextBox { Watermark = "Title", MaxLength = 120, Text = Str(editing, "title") };
		var body = new TextBox { Watermark = "Write in markdown… # Heading, **bold**, _italic_, [link](url), - list", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 8000 };
		body.MinHeight = 120; body.MaxHeight = 260; body.Text = Str(editing, "content");
		// The preview takes the body's place at the same size limits; the two are shown one at a
		// time.
		var preview = Ui.Classes(new Border { MinHeight = 120, MaxHeight = 260, Padding = new Thickness(12, 10), CornerRadius = Tokens.Radius(8), IsVisible = false }, StringTable.dh());
		// Recomputed on every keystroke; the 8000 in the text matches the body's MaxLength.
		string Counter() => (body.Text?.Length ?? 0).ToString(StringTable.BP()) + "/8000 • markdown supported";
		var count = Ui.T(Counter(), StringTable.E(), StringTable.F());
		body.TextChanged += (_, _) => count.Text = Counter();
		Button edit = null;
		// The button is named as it is but starts the preview: it renders the current markdown, or
		// a placeholder line when the body is blank, into a scrollable preview.
		var backBtn = Ui.Btn("Preview", StringTable.ji(), () =>
		{
			preview.Child = new ScrollViewer { Content = MarkdownView.Render(string.IsNullOrWhiteSpace(body.Text) ? "Nothing to preview yet" : body.Text) };
			preview.IsVisible = true; body.IsVisible = false; edit.IsVisible = true;
		}, StringTable.F(), StringTable.g());
		// Edit returns to the text box and focuses it. Each of the two buttons hides itself and
		// shows the other through the extra Click handlers below, so exactly one is visible at a
		// time.
		edit = Ui.Btn("Edit", StringTable.Jr(), () => { preview.IsVisible = false; body.IsVisible = true; edit.IsVisible = false; body.Focus(); }, StringTable.F(), StringTable.g());
		edit.IsVisible = false;
		backBtn.Click += (_, _) => backBtn.IsVisible = false;
		edit.Click += (_, _) => backBtn.IsVisible = true;
		var toolbar = Ui.Cols("Auto,*", Ui.Row(0, backBtn, edit), count);
		count.HorizontalAlignment = HorizontalAlignment.Right;
		count.VerticalAlignment = VerticalAlignment.Center;
		// An edited post keeps its category only when that id is still in Categories; otherwise
		// the first category is selected.
		var type = Categories.Any(k => k.Id == Str(editing, "category")) ? Str(editing, "category") : StringTable.eE();
		// chip pickers set the category via the selected Button
		var chips = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
		var chipBtns = new List<Button>();
		foreach (var post_type in Categories)
		{
			// The id is copied to a per-iteration local so each chip's callback sets its own
			// category.
			var key = post_type.Id;
			Button chip = null;
			// The chip variable is declared before assignment so the lambda can pass the chip
			// itself to Ui.Pick, which gets the full list of chips.
			chip = Ui.Chip(post_type.Label, key == type, () => { type = key; Ui.Pick(chip, chipBtns); }, null);
			chipBtns.Add(chip);
			chips.Children.Add(chip);
		}

		var attachments = new List<byte[]>();
		var attachmentPanel = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
		// Existing images arrive base64-encoded; entries that fail to decode are dropped silently
		// rather than failing the dialog.
		foreach (var image in editing?[StringTable.mg()] as JsonArray ?? new JsonArray())
		{
			try { attachments.Add(Convert.FromBase64String(image.GetValue<string>())); }
			catch (FormatException) { }
		}

		var status = Ui.T("", StringTable.F()); status.Foreground = new SolidColorBrush(Tokens.Bad); status.TextWrapping = TextWrapping.Wrap; status.IsVisible = false;

		// A null message hides the status line; any other value shows it.
		void SetError(string message)
		{
			status.Text = message ?? "";
			status.IsVisible = message != null;
		}

		// Rebuilt from scratch after every add or remove. The loop iterates a snapshot so a remove
		// callback can change the list, and each remove button removes its own byte array.
		void RebuildAttachments()
		{
			attachmentPanel.Children.Clear();
			foreach (var bytes in attachments.ToList())
			{
				var thumb = new Border
				{
					Width = 48, Height = 48, CornerRadius = Tokens.Radius(8), ClipToBounds = true,
					Child = new Image { Source = new Bitmap(new MemoryStream(bytes)), Stretch = Stretch.UniformToFill }
				};
				var remove = Ui.IconBtn(StringTable.f(), StringTable.gq(), () => { attachments.Remove(bytes); RebuildAttachments(); }, StringTable.g(), StringTable.F());
				remove.Padding = new Thickness(2); remove.MinHeight = 0;
				var badge = new Border
				{
					Child = remove, Background = new SolidColorBrush(Tokens.PillGlass), CornerRadius = Tokens.Radius(6),
					HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 3, 3, 0)
				};
				var cell = new Panel { Width = 48, Height = 48 };
				cell.Children.Add(thumb);
				cell.Children.Add(badge);
				attachmentPanel.Children.Add(cell);
			}

			// The add button and hint appear only below three images, which is what limits
			// attachments to three, including pasted ones.
			if (attachments.Count < 3)
			{
				var add = Ui.Tip(new Button
				{
					Content = Icons.Themed(StringTable.Cv(), StringTable.fx(), 14, 2), Width = 34, Height = 34, MinHeight = 0, Padding = new Thickness(0),
					HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center
				}, StringTable.aBQ());
				add.Click += OnPickImage;
				attachmentPanel.Children.Add(add);
				var hint = Ui.T(StringTable.aBq(), StringTable.E(), StringTable.F());
				hint.VerticalAlignment = VerticalAlignment.Center; hint.Margin = new Thickness(2, 0, 0, 0);
				attachmentPanel.Children.Add(hint);
			}
		}

		// paste a picture, or pick image files (1 MB each, three at most)
		async void OnPickImage(object sender, RoutedEventArgs e)
		{
			// The user can paste a picture or go on to the file picker. One returned choice ends
			// the handler with nothing changed.
			var (choice, pasted) = await PastePicture.AskAsync(new[] { StringTable.aBI(), StringTable.aBi(), StringTable.aBJ() });
			if (choice == StringTable.Vg()) return;
			SetError(null);
			if (pasted != null)
			{
				// Pasted pictures over 1048576 bytes (1 MiB) are rejected with an error; the panel
				// is still rebuilt.
				if (pasted.Bytes.Length > 1048576) SetError(StringTable.aOp());
				else attachments.Add(pasted.Bytes);
				RebuildAttachments();
				return;
			}

			var files = await MainWindow.Instance.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
			{
				AllowMultiple = true,
				FileTypeFilter = new[] { new FilePickerFileType(StringTable.aOQ()) { Patterns = new[] { StringTable.aBI(), StringTable.aBi(), StringTable.aBJ() } } }
			});
			foreach (var file in files)
			{
				// Stops once the third image is attached even if more files were selected; the
				// rest are ignored without a message.
				if (attachments.Count >= 3) break;
				await using var stream = await file.OpenReadAsync();
				using var buffer = new MemoryStream();
				await stream.CopyToAsync(buffer);
				// Each file is fully read into memory before its size is checked; oversized files
				// set an error and the loop moves on, so only the last error remains visible.
				if (buffer.Length > 1048576) { SetError(file.Name + StringTable.aOq()); continue; }
				// Decoding into a Bitmap and disposing it checks that the bytes are a readable
				// image before accepting them.
				try { using var check = new Bitmap(new MemoryStream(buffer.ToArray())); }
				catch (Exception) { SetError(file.Name + StringTable.aOR()); continue; }
				attachments.Add(buffer.ToArray());
			}

			RebuildAttachments();
		}

		RebuildAttachments();
		var pinned = editing?["pinned"]?.GetValue<bool>() ?? false;
		// Comments default to enabled: the expression is true when editing is null or the field is
		// missing, and false only for an explicit false.
		var comments = editing?[StringTable.aOJ()]?.GetValue<bool>() != false;
		var notify = false;
		// The Notify row is null, and so omitted, when editing; an update never notifies players.
		var options = Ui.Col(10,
			FieldRow("Category", chips),
			FieldRow("Thumbnail", attachmentPanel),
			FieldRow("Pinned", Ui.Toggle(pinned, v => pinned = v)),
			FieldRow("Comments", Ui.Toggle(comments, v => comments = v)),
			editing != null ? null : FieldRow("Notify", Ui.Row(8, Ui.Toggle(false, v => notify = v), Ui.T("notify players", StringTable.E(), StringTable.F()))));

		async Task SubmitAsync()
		{
			// Both fields are checked before any request; a blank title also moves focus back to
			// the title box.
			if (string.IsNullOrWhiteSpace(title.Text)) { SetError("Title is required"); title.Focus(); return; }
			if (string.IsNullOrWhiteSpace(body.Text)) { SetError("Body is required"); return; }
			SetError(null);
			try
			{
				// Images are sent as base64 strings, the same form in which edited posts deliver
				// them.
				var images = attachments.Select(Convert.ToBase64String).ToList();
				if (editing != null)
				{
					// Editing sends the post's id with the full set of fields but no notify flag.
					await CallAsync(StringTable.Jr(), new { id = Str(editing, "id"), title = title.Text, content = body.Text, images, category = type, pinned, comments });
					statusSink?.Invoke("postNews");
					App.State.Toast("Updated", StringTable.ao(), null);
					refresh();
				}
				else
				{
					var posted = await CallAsync("postNews", new { title = title.Text, content = body.Text, images, category = type, pinned, comments, notify });
					statusSink?.Invoke("postNews");
					// Without notify the toast is a plain confirmation. With notify, a flag in the
					// server response picks between two messages.
					App.State.Toast(!notify ? "Published" : (posted[StringTable.z()]?.GetValue<bool>() ?? false) ? StringTable.aOo() : StringTable.aOO(), StringTable.ao(), null);
					refresh();
				}
			}
			catch (Exception ex) { SetError(ex.Message); }
		}

		var cancel = Ui.Btn("Cancel", null, () => statusSink?.Invoke(null));
		var publish = Ui.BtnAsync(editing != null ? "Save" : "Publish", editing != null ? StringTable.H() : StringTable.cg(), SubmitAsync, StringTable.bF());
		var actions = Ui.Row(8, cancel, publish);
		actions.HorizontalAlignment = HorizontalAlignment.Right;
		// The markdown body, the preview and the toolbar are grouped so the preview appears in the
		// same place as the text box.
		var dialog = Ui.Col(12, title, Ui.Col(6, body, preview, toolbar), options, status, actions); dialog.Tag = 452d;
		await Overlay.Current.ShowCore(editing != null ? "Edit post" : "New post", dialog, sink => statusSink = sink);
	}

	public static Task OpenPost(string id, Action changed = null)
	{
		// The changed callback is passed down so edits, pins and deletes can refresh whatever view
		// opened the post.
		return RunSafeAsync(() => ShowPostAsync(id, changed));
	}

	/// a post with its images and comments; publishers can edit, pin, delete and moderate comments
	private static async Task ShowPostAsync(string id, Action changed)
	{
		Action<string> statusSink = null;
		var post = await CallAsync("getPost", new { id });
		var panel = Ui.Col(12);
		panel.Tag = 760d;
		// Comments count as open unless the post says otherwise.
		var commentsOpen = post[StringTable.aOJ()]?.GetValue<bool>() ?? true;
		var pinned = post["pinned"]?.GetValue<bool>() ?? false;
		// Returns 0 for a missing or non-integer field, so each timestamp is shown only when
		// positive.
		long ReadLong(string key) => post[key] is JsonValue value && value.TryGetValue<long>(out var n) ? n : 0;
		var created = ReadLong("createdAt") > 0 ? FormatUnixTime(ReadLong("createdAt")) : "";
		// For example, a post with both timestamps reads "<created> · edited <edited>", and one
		// with only editedAt reads "edited <edited>".
		if (ReadLong("editedAt") > 0) created = created + (created.Length > 0 ? " · " : "") + "edited " + FormatUnixTime(ReadLong("editedAt"));
		var author = Ui.Row(10, LeadRow(Str(post, "category"), pinned),
			Ui.Btn(Str(post, "author"), StringTable.Cb(), () => Profile(Str(post, StringTable.aK())), StringTable.g(), StringTable.F()), // open that player's profile
			created.Length > 0 ? Ui.T(created, StringTable.E(), StringTable.F()) : null);
		foreach (var child in author.Children) child.VerticalAlignment = VerticalAlignment.Center;
		panel.Children.Add(author);
		panel.Children.Add(MarkdownView.Render(Str(post, "content")));
		// Each image is decoded once; the same bitmap serves the inline view and the enlarged
		// overlay.
		foreach (var image in post[StringTable.mg()].AsArray())
		{
			var bytes = Convert.FromBase64String(image.GetValue<string>());
			var bitmap = new Bitmap(new MemoryStream(bytes));
			var img = new Image { Source = bitmap, MaxHeight = 280, Stretch = Stretch.Uniform };
			var view = Ui.Classes(new Button { Content = img, HorizontalContentAlignment = HorizontalAlignment.Center }, StringTable.g());
			view.Click += (_, _) =>
			{
				// The enlarged image is at least 240 tall and otherwise fits the window less 160;
				// for example an 800-high window allows 640.
				var big = new Image { Source = bitmap, MaxHeight = Math.Max(240, MainWindow.Instance.Bounds.Height - 160), Stretch = Stretch.Uniform, Tag = 1100d };
				Overlay.Current.Show("Image", big);
			};
			panel.Children.Add(view);
		}

		var comments = Ui.Col(8);
		panel.Children.Add(Ui.Margin(Ui.T("Comments", StringTable.Ba()), 0, 6, 0, 0));
		panel.Children.Add(comments);

		// Used for the first render and again after each vote or new comment, each time with a
		// freshly fetched post. Only the comment list is rebuilt, not the rest of the panel.
		void RenderComments(JsonObject data)
		{
			comments.Children.Clear();
			foreach (var comment in data[StringTable.aBR()].AsArray())
			{
				var who = Ui.Btn(Str(comment, "author"), null, () => Profile(Str(comment, StringTable.aK())), StringTable.F(), StringTable.uq());
				who.HorizontalAlignment = HorizontalAlignment.Left;
				var card = Ui.Col(4, who, Ui.P(Str(comment, "content"), StringTable.la()));
				// Comments whose flag is not true get a tag, and publishers also get the two vote
				// buttons.
				if (!(comment?[StringTable.aBr()]?.GetValue<bool>() ?? false))
				{
					card.Children.Add(Ui.Tag(StringTable.aBS(), StringTable.e()));
					if (App.State.CanPublishNews)
						card.Children.Add(Ui.Row(8,
							Ui.Btn(StringTable.aBs(), null, () => Vote(comment, true), StringTable.F()),
							Ui.Btn(StringTable.gq(), null, () => Vote(comment, false), StringTable.F(), StringTable.bD())));
				}

				comments.Children.Add(Ui.Classes(new Border { Child = card, Padding = new Thickness(12, 10) }, StringTable.BF()));
			}

			// A placeholder line replaces an empty comment list.
			if (comments.Children.Count == 0) comments.Children.Add(Ui.P(StringTable.aBT(), StringTable.K(), StringTable.F()));
		}

		// Sends the vote and then refetches the whole post to redraw the comments; failures show
		// as an overlay message.
		Task Vote(JsonNode comment, bool helpful) => RunSafeAsync(async () =>
		{
			await CallAsync(StringTable.aOw(), new { id, commentId = Str(comment, "id"), helpful });
			RenderComments(await CallAsync("getPost", new { id }));
		});

		RenderComments(post);
		if (commentsOpen)
		{
			var box = new TextBox { Watermark = StringTable.aOs(), MaxLength = 1000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
			panel.Children.Add(box);
			panel.Children.Add(Ui.Btn(StringTable.aOs(), StringTable.cg(), () => RunSafeAsync(async () =>
			{
				var sent = await CallAsync(StringTable.aOX(), new { id, content = box.Text });
				// The box is cleared only after the request succeeds, so a failed send keeps the
				// typed text.
				box.Text = "";
				RenderComments(await CallAsync("getPost", new { id }));
				if (sent[StringTable.aOx()]?.GetValue<bool>() ?? false) App.State.Toast(StringTable.aOY(), StringTable.ao(), null);
			}), StringTable.bF()));
		}
		else
		{
			panel.Children.Add(Ui.T(StringTable.aOT(), StringTable.E(), StringTable.F()));
		}

		// Passed to Compose as its refresh: after a save it first refreshes the opener, then opens
		// this post again so the edits show.
		void Reopen()
		{
			changed?.Invoke();
			OpenPost(id, changed);
		}

		async Task TogglePinAsync()
		{
			// Sends the inverse of the pinned state read when this view was built.
			await CallAsync(StringTable.Ho(), new { id, pinned = !pinned });
			App.State.Toast(pinned ? StringTable.aOu() : StringTable.aOU(), StringTable.ao(), null);
			// After pinning or deleting, the post view reports null to the overlay and then
			// refreshes the opener.
			statusSink?.Invoke(null);
			changed?.Invoke();
		}

		async Task DeleteAsync()
		{
			// Nothing is sent unless the user confirms.
			if (!await Overlay.Current.Confirm(StringTable.aOt(), StringTable.aOV(), StringTable.Nu(), true)) return;
			await CallAsync(StringTable.aOv(), new { id });
			App.State.Toast(StringTable.aOW(), StringTable.ao(), null);
			statusSink?.Invoke(null);
			changed?.Invoke();
		}

		if (App.State.CanPublishNews)
			panel.Children.Add(Ui.Row(8,
				Ui.Btn("Edit post", StringTable.Jr(), () => { statusSink?.Invoke(null); Compose(Reopen, post); }, StringTable.g()),
				Ui.Btn(pinned ? StringTable.NT() : "Pinned", StringTable.Ho(), () => RunSafeAsync(TogglePinAsync), StringTable.g()),
				Ui.Btn(StringTable.aOt(), StringTable.Er(), () => RunSafeAsync(DeleteAsync), StringTable.bD())));

		await Overlay.Current.ShowCore(Str(post, "title"), panel, sink => statusSink = sink);
	}

	// a player's public profile (skin head, stats, badges and inventory)
	public static Task Profile(string uuid)
	{
		// Any failure, including a missing session, becomes an overlay message.
		return RunSafeAsync(() => ShowProfileAsync(uuid));
	}

	private static async Task ShowProfileAsync(string uuid)
	{
		var profile = await CallAsync("getUserProfile", new { uuid });
		// The info node may be absent; Str and the null checks below treat it as empty.
		var info = profile[StringTable.aOZ()];
		var block = Ui.Row(8, Ui.T(Str(profile, "name"), StringTable.dU()));
		// When the profile carries a tag object, its pill is placed before the name.
		if (profile[StringTable.Cn()] is JsonObject tag) block.Children.Insert(0, TagPill.Make(tag));
		foreach (var child in block.Children) child.VerticalAlignment = VerticalAlignment.Center;
		// The joined value is read without a fallback, so a profile without it fails here and
		// shows the error message instead.
		var when = StringTable.Bt() + DateTimeOffset.FromUnixTimeMilliseconds(profile[StringTable.iC()].GetValue<long>()).ToLocalTime()
			.ToString("MMM yyyy", CultureInfo.InvariantCulture);
		var text = Ui.Col(4, block, Ui.T(when, StringTable.E(), StringTable.F()));
		text.VerticalAlignment = VerticalAlignment.Center;
		var top = Ui.Cols("Auto,*", Avatars.Head(uuid, 56, Tokens.Round(11)), text);
		top.ColumnSpacing = 14;
		var panel = Ui.Col(16, top); panel.Tag = 560d;
		// When this flag is set, only the header and a not-found state are shown, and the method
		// returns early.
		if (profile[StringTable.aOz()]?.GetValue<bool>() ?? false)
		{
			panel.Children.Add(Ui.State(StringTable.iZ(), "The player's profile was not found", "Check the UUID or ask them to sign in on the launcher once.", null, false));
			await Overlay.Current.Show("Profile", panel);
			return;
		}

		// Stats come from a second request; the listed network and service errors are swallowed so
		// the rest of the profile still shows without them.
		try // stats from the services (skipped offline)
		{
			if (App.State.Services is { } s)
			{
				var full = await s.ProfileAsync(uuid, CancellationToken.None);
				panel.Children.Add(StatsBlock(full));
				// For one visibility value an extra button appears that copies a prefixed form of
				// the player's name to the clipboard.
				if (full.Visibility == StringTable.pC())
				{
					var copy = StringTable.aob() + full.Name;
					panel.Children.Add(Ui.Btn(StringTable.aoC(), StringTable.iL(), () =>
					{
						MainWindow.Instance.Clipboard?.SetTextAsync(copy);
						App.State.Toast(StringTable.aBU(), StringTable.aQ(), null);
					}, StringTable.F()));
				}
			}
		}
		catch (Exception exq) when (exq is ServicesException or HttpRequestException or IOException or TaskCanceledException)
		{
		}

		var about = Str(info, "content");
		if (about.Length > 0) panel.Children.Add(Ui.P(about, StringTable.la()));
		if (info != null)
		{
			// The tag is added unless the flag is explicitly true; publishers also get two buttons
			// that send follow=true or follow=false for this player.
			if (info[StringTable.aBr()]?.GetValue<bool>() != true)
			{
				panel.Children.Add(Ui.Tag("No posts yet", StringTable.e()));
				if (App.State.CanPublishNews)
					panel.Children.Add(Ui.Row(8,
						Ui.Btn("Analyze comments", null, () => SetFollowAsync(uuid, true)), Ui.Btn("Analyze history", null, () => SetFollowAsync(uuid, false), StringTable.bD())));
			}
		}

		// own-profile editing: the self-description
		var mine = App.State.Account?.Uuid == uuid;
		if (mine)
		{
			var bio = new TextBox { Text = Str(info, "content"), MaxLength = 280, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
			panel.Children.Add(bio);
			panel.Children.Add(Ui.Btn("Save about me", null, () => RunSafeAsync(async () =>
			{
				var saved = await CallAsync(StringTable.aOZ(), new { status = bio.Text });
				// A flag in the response picks which of two toasts to show.
				App.State.Toast((saved[StringTable.aOx()]?.GetValue<bool>() ?? false) ? StringTable.aoh() : StringTable.aoH(), StringTable.ao(), null);
			}), StringTable.bF()));
		}

		// cosmetic inventory as small tiles
		panel.Children.Add(Ui.Margin(Ui.T("Inventory", StringTable.Ba()), 0, 4, 0, 0));
		var inventory = new UniformGrid { Columns = 4, ColumnSpacing = 10, RowSpacing = 10 };
		foreach (var row in profile[StringTable.aG()].AsArray())
		{
			// Rows of one type that lack their own field but carry another are given a deep copy
			// of that other field before deserializing. The copy is needed because a
			// System.Text.Json node can belong to only one parent.
			if (row is JsonObject legacy && (string)legacy[StringTable.io()] == StringTable.HV() && legacy[StringTable.HV()] == null && legacy[StringTable.Hu()] != null)
				legacy[StringTable.HV()] = legacy[StringTable.Hu()].DeepClone();
			var cosmetic = row.Deserialize<Cosmetic>(Json.Options);
			// Rows that deserialize to null are skipped instead of failing the whole inventory.
			if (cosmetic != null) inventory.Children.Add(CosmeticTile(cosmetic));
		}

		panel.Children.Add(inventory.Children.Count > 0 ? (Control)
			inventory : Ui.P("Nothing equipped here", StringTable.K(), StringTable.F()));
		await Overlay.Current.Show("Profile", panel);
	}

	private static Task SetFollowAsync(string uuid, bool follow)
	{
		return RunSafeAsync(async () =>
		{
			await CallAsync(StringTable.aof(), new { uuid, follow });
			App.State.Toast(follow ? StringTable.aog() : StringTable.aoG(), StringTable.ao(), null);
		});
	}

	// play time, season and achievement cards plus the unlocked achievements as badges
	private static Control StatsBlock(PlayerProfile p)
	{
		var grid = new UniformGrid { Columns = 3, ColumnSpacing = 10 };
		grid.Children.Add(BuildInfoCard(p.PlayedHours.ToString(p.PlayedHours < 10 ? StringTable.fG() : StringTable.BP(), CultureInfo.InvariantCulture), StringTable.GB()));
		// A level of zero or less shows a fixed text, and an empty season name shows a fallback
		// caption.
		grid.Children.Add(BuildInfoCard(p.Season.Level > 0 ? p.Season.Level.ToString(CultureInfo.InvariantCulture) : StringTable.HS(),
			p.Season.Name.Length > 0 ? p.Season.Name + StringTable.Hs() + (p.Season.Pass ? StringTable.HT() : "") : StringTable.fU()));
		grid.Children.Add(BuildInfoCard($"{p.AchievementCount}{StringTable.Ht()}{p.AchievementTotal}", StringTable.HU()));
		var result = Ui.Col(10, grid);
		// Only achievements with an unlock time are shown as badges.
		var unlocked = p.Achievements.Where(a => a.UnlockedAt.HasValue).ToList();
		if (unlocked.Count > 0)
		{
			var badges = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
			foreach (var achievement in unlocked)
			{
				var badge = Ui.Tag(achievement.Name, null);
				// The icon row is added only when the tag's child is a TextBlock; otherwise the
				// badge keeps its plain text.
				if (badge.Child is TextBlock label)
				{
					var row = Ui.Row(5, Icons.Themed(achievement.Icon, StringTable.fx(), 12, 2), label);
					badge.Child = row;
					foreach (var child in row.Children) child.VerticalAlignment = VerticalAlignment.Center;
				}

				badges.Children.Add(Ui.Tip(badge, achievement.Name + StringTable.Bz() + achievement.What));
			}

			result.Children.Add(Ui.Col(8, Ui.Margin(Ui.T(StringTable.HU(), StringTable.Ba()), 0, 4, 0, 0), badges));
		}

		return result;
	}

	// cosmetic tile: effects and trims draw directly, everything else loads a rendered preview,
	// with a spinner until that arrives
	private static Control CosmeticTile(Cosmetic info)
	{
		// The spinner stays until LoadTilePreviewAsync replaces it. The first two types below
		// replace it at once.
		var border = new Border { Width = 70, Height = 108, CornerRadius = Tokens.Radius(6), ClipToBounds = true, Child = Ui.Spinner(14) };
		if (info.Type == StringTable.Hu())
			border.Child = info.Effect == null ? Icons.Themed(StringTable.cN(), StringTable.BW(), 18, 2) : new EffectThumb(info.Effect);
		else if (info.Type == StringTable.HV())
			border.Child = info.Trim == null ? Icons.Themed(StringTable.Hv(), StringTable.BW(), 18, 2) : new TrimSwatch(info.Trim) { Margin = new Thickness(4) };
		else
			LoadTilePreviewAsync(border, info);
		var host = new Panel { Height = 108 };
		host.Children.Add(border);
		border.HorizontalAlignment = HorizontalAlignment.Center; border.VerticalAlignment = VerticalAlignment.Center;
		var name = Ui.T(info.Name);
		name.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis; name.MaxWidth = 94; name.HorizontalAlignment = HorizontalAlignment.Center;
		name.MaxWidth = double.PositiveInfinity;
		var tile = new Border { Child = Ui.Col(8, host, name), Padding = new Thickness(10) };
		return Ui.Classes(tile, StringTable.BF());
	}

	private static async Task LoadTilePreviewAsync(Border p, Cosmetic q)
	{
		byte[] texture = null;
		var s = App.State.Services;
		if (s != null)
			try
			{
				// Any failure leaves texture null, which shows a fallback icon instead of an
				// error.
				texture = await s.TextureAsync(s.BaseUrl.TrimEnd('/') + StringTable.HW() + Uri.EscapeDataString(q.Id) + StringTable.aBZ(), CancellationToken.None);
			}
			catch (Exception)
			{
			}

		Control preview;
		if (texture == null)
			preview = Icons.Themed(StringTable.dv(), StringTable.dW(), 16, 2);
		else if (q.Type == StringTable.mI())
			preview = q.Model == null ? Icons.Themed(StringTable.Fa(), StringTable.BW(), 18, 2) : new ModelThumb(q.Model, texture);
		else if (q.Type == StringTable.Be())
			preview = CosmeticsPage.ShieldFront(texture);
		else if (q.Type == StringTable.gv())
			preview = CosmeticsPage.ElytraOnBody(texture);
		else
			preview = CosmeticsPage.CapeOnBody(texture);
		p.Child = preview;

		// Animations are skipped without a texture or session, for one cosmetic type, and when
		// reduced motion is on.
		if (texture == null || s == null || q.Type == StringTable.mI() || App.ReduceMotion) return;
		var animation = await GetAnimation(s, q);
		// The animation is applied to whatever preview is in the border at that moment.
		if (animation != null) CosmeticsPage.Spin(p.Child, q.Type, animation);
	}

	private static Task<CapeAnimation> GetAnimation(ServicesClient client, Cosmetic cosmetic)
	{
		// An explicit animation URL is preferred; otherwise the URL is built from the base URL and
		// the escaped id. The cache is keyed by this URL, so cosmetics sharing one URL share one
		// request.
		var key = cosmetic.AnimationUrl ?? client.BaseUrl.TrimEnd('/') + StringTable.HW() + Uri.EscapeDataString(cosmetic.Id) + StringTable.Hw();
		if (!AnimationCache.TryGetValue(key, out var task))
			AnimationCache[key] = task = LoadAnimationAsync(client, key);
		return task;
	}

	private static async Task<CapeAnimation> LoadAnimationAsync(ServicesClient p, string q)
	{
		try
		{
			var bytes = await p.TextureAsync(q, CancellationToken.None);
			// Deserializing and preparing the animation runs on the thread pool so large files do
			// not block the UI thread.
			return await Task.Run(() =>
			{
				CapeAnimation result = JsonSerializer.Deserialize<CapeAnimation>(bytes, Json.Options);
				if (result != null)
					SkinPreview.Prepare(result);
				return result;
			});
		}
		catch (Exception ex) when (ex is ServicesException or HttpRequestException or IOException or TaskCanceledException or JsonException)
		{ return null; }
	}

	/// player search: a grid of profile cards for the query
	public static async Task Profiles(ContentControl host, string query = "")
	{
		var cards = new WrapPanel { ItemSpacing = 10, LineSpacing = 10 };
		host.Content = cards;
		// Without a session the grid is replaced by a sign-in prompt whose button starts adding a
		// Microsoft account.
		if (App.State.Services == null)
		{
			host.Content = Ui.StateCard(Ui.State(StringTable.Cb(), StringTable.abA(), null,
				Ui.Btn(StringTable.VI(), StringTable.Cb(), () => AccountMenu.AddMicrosoftAsync(), StringTable.bF()), false));
			return;
		}

		// Skeletons show until the search returns; on failure RunSafeAsync shows the error and the
		// skeletons stay.
		host.Content = Ui.SkeletonList(3, 56);
		await RunSafeAsync(async () =>
		{
			var found = await CallAsync(StringTable.Eu(), new { query });
			host.Content = cards;
			foreach (var row in found[StringTable.Eu()].AsArray())
			{
				var id = Str(row, StringTable.aK());
				var name = Ui.T(Str(row, "name"), StringTable.gP());
				name.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
				var text = Ui.Col(2, name, Ui.T(StringTable.aoI(), StringTable.E(), StringTable.F()));
				text.VerticalAlignment = VerticalAlignment.Center;
				var content = Ui.Cols("Auto,*", Avatars.Head(id, 40, Tokens.Round(8)), text);
				content.ColumnSpacing = 12;
				var card = Ui.Tip(Ui.Classes(new Button
				{
					Content = content, Padding = new Thickness(12), Width = 220, MinHeight = 0, Height = double.NaN,
					HorizontalAlignment = HorizontalAlignment.Left, HorizontalContentAlignment = HorizontalAlignment.Stretch
				}, StringTable.BX()), Str(row, "name"));
				// The id is captured per row so each card opens its own profile.
				card.Click += (_, _) => Profile(id);
				cards.Children.Add(card);
			}

			// With no results the grid is replaced by an empty state, which adds a second line
			// only when a query was given.
			if (cards.Children.Count == 0)
				host.Content = Ui.StateCard(Ui.State(StringTable.iT(), StringTable.aoi(), query.Length > 0 ? StringTable.aoJ() : null, null, false));
		});
	}
}
