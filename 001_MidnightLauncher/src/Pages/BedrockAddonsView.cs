/*
 * Shows a searchable, paged catalogue of Bedrock add-ons fetched from the services connection and
 * installs a chosen one onto this PC. Load makes one unfiltered catalogue call to decide between
 * an empty-state message and the full layout, builds the type chips from it, then hands off to
 * LoadPage. Every chip click, kind change or debounced keystroke calls LoadPage again from page
 * zero. The shared Generation counter lets only the newest of overlapping requests redraw the grid
 * and pager. Each result becomes a card, and its Install button downloads the file, sorts it with
 * Unpack, imports what BedrockData accepts and opens the rest with the shell.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Midnight.Bedrock;
using Midnight.Launcher.Net;
using Midnight.Launcher.Services;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;

namespace MidnightLauncher.Pages
{
    using Ui = MidnightLauncher.Ui.Ui;

    /// <summary>
    /// Add-ons for Bedrock Edition: search the catalogue, filter by type, and install straight onto this PC.
    /// Needs the services connection (the catalogue lives there). Installing leans on BedrockData.Import,
    /// so a downloaded mod lands where a hand-downloaded .mcaddon would.
    /// </summary>
    public sealed class BedrockAddonsView : UserControl
    {
        private readonly StackPanel Root = new() { Spacing = 16 };
        private const double CardWidth = 280, Gap = 12;
        private readonly UniformGrid Grid = new() { Columns = 3, ColumnSpacing = Gap, RowSpacing = Gap };
        private readonly ContentControl Pager = new();
        private readonly TextBox Search = MidnightLauncher.Ui.Ui.WithSearchIcon(new TextBox { Watermark = "Search add-ons…", Width = 240, MaxLength = 80 });
        private readonly ComboBox Kind = new() { Width = 180 };
        private readonly StackPanel Tabs = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        /// <summary>
        /// Type is the selected chip's id, where null means the All chip. Page is zero-based and is
        /// only updated once a page request has succeeded.
        /// </summary>
        private int? Type;          private int Page;
        private long Total;
        private readonly TextBlock Found = new() { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        /// <summary>
        /// Bumped by every LoadPage call, so a response can tell whether a newer request was
        /// started while it was awaiting.
        /// </summary>
        private int Generation;
        /// <summary>
        /// The pending debounce timer for the search box, or null before the first keystroke.
        /// </summary>
        private IDisposable? SearchDelay;
        /// <summary>
        /// When this callback is null, Install skips the BedrockData import and hands every found
        /// file to the shell.
        /// </summary>
        private readonly Action<List<BedrockPack>>? installed;
        /// <summary>
        /// Kinds are indexed in step with the Kind combo items. Index 0 sends no kind filter at
        /// all.
        /// </summary>
        private static readonly (string Value, string Label)[] Kinds =
        {
            ("all", "Everything"), ("addon", "Add-ons"), ("map", "Maps"),
            ("downloads", "Texture packs")
        };

        /// <summary>installed – receives the packs a successful install added to this PC's Bedrock data.</summary>
        public BedrockAddonsView(Action<List<BedrockPack>>? installed = null) : this()
        {
            this.installed = installed;
        }

        public BedrockAddonsView()
        {
            Content = Root;
            Grid.SizeChanged += (_, e) =>
            {
                // Fits as many 280-wide cards plus gaps as the width allows, never fewer than one.
                // For example, 880 gives (880+12)/292 = 3.05, so 3 columns, and 500 gives 1.75, so
                // 1 column.
                if (e.WidthChanged) Grid.Columns = Math.Max(1, (int)((e.NewSize.Width + Gap) / (CardWidth + Gap)));
            };

            foreach (var (_, label) in Kinds)
                Kind.Items.Add(new ComboBoxItem { Content = label });
            Kind.SelectedIndex = 0;
            // Any change of kind restarts paging at the first page.
            Kind.SelectionChanged += (_, _) => _ = LoadPage(0);
            Search.TextChanged += (_, _) =>
            {
                // Disposing the previous timer restarts the 400 ms wait, so only the last
                // keystroke of a burst triggers a request.
                SearchDelay?.Dispose();
                SearchDelay = Avalonia.Threading.DispatcherTimer.RunOnce(() => _ = LoadPage(0), TimeSpan.FromMilliseconds(400));
            };

            // Fire-and-forget, because a constructor cannot await. Load reports its own failures
            // in the view.
            _ = Load();
        }

        /// <summary>A search still waiting to run is dropped when the view is left.</summary>
        public void Hidden() => SearchDelay?.Dispose();

        /// <summary>
        /// Ends in one of three states: no services configured, catalogue unreachable (with a Retry
        /// that reruns Load), or the full layout with the first page loaded.
        /// </summary>
        private async Task Load()
        {
            Root.Children.Clear();
            var services = App.State.Services;
            if (services is null)
            {
                Root.Children.Add(Ui.Margin(Ui.State("star",
                    "Add-ons run through the Zalravia.",
                    "Install Android or macOS, they're in there — or point Settings at a services build to use them on PC too."), 0, 30));
                return;
            }
            Root.Children.Add(Ui.Margin(Ui.Loading("Listing the add-ons…"), 0, 30));
            JsonObject catalog;
            try
            {
                // This overload is used only for availability and the list of types. Pages come
                // from the filtered overload in LoadPage.
                catalog = (await services.AddonsAsync(CancellationToken.None)).AsObject();
            }
            catch (Exception e) when (e is ServicesException or HttpRequestException or TaskCanceledException)
            {
                Root.Children.Clear();
                Root.Children.Add(Ui.Margin(Ui.State("alert", "Couldn't reach the add-on catalogue.", e.Message, Ui.Btn("Retry", "btn-primary", () => _ = Load()), true), 0, 30));
                return;
            }
            Root.Children.Clear();
            // A missing "available" field counts the same as false.
            if (catalog["available"]?.GetValue<bool>() != true)
            {
                Root.Children.Add(Ui.Margin(Ui.State("star", "Nothing catalogued here.",
                    App.State.CanManageServices
                        ? "Head to Services → Add-ons and load some — with an MCPEDL key they index themselves, no upload needed."
                        : "The catalogue on this server is empty."), 0, 30));
                return;
            }
            // Clearing first keeps a repeated Load from stacking a second set of chips.
            Tabs.Children.Clear();
            Chip("All", null);

            var types = catalog["types"] as JsonArray ?? new JsonArray();
            foreach (var type in types)
                Chip(type?["name"]?.GetValue<string>() ?? "", type?["id"]?.GetValue<int>());
            foreach (var box in new Control[] { Search, Kind }) box.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            Found.Classes.Add("dim");
            // The four columns hold the scrolling chip strip, the result count, the 240-wide
            // search box and the 180-wide kind picker.
            var bar = Ui.Cols("auto,*,240,180",
                new ScrollViewer { Content = Tabs, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled },
                Found, Search, Kind);
            bar.ColumnSpacing = 8;
            Root.Children.Add(bar);
            Root.Children.Add(Grid);
            Root.Children.Add(Pager);
            await LoadPage(0);
        }

        private void Chip(string label, int? type)
        {
            // The chip starts highlighted only if its value matches the filter currently in force.
            var chip = Ui.Chip(label, type == Type, null);
            chip.Click += (_, _) =>
            {
                Type = type;
                // Exactly one chip keeps the primary style: the one just clicked.
                foreach (var button in Tabs.Children.OfType<Button>())
                    button.Classes.Set("btn-primary", button == chip);
                _ = LoadPage(0);
            };
            Tabs.Children.Add(chip);
        }

        private async Task LoadPage(int page)
        {
            // The value before the increment is this call's ticket. It is also sent to the server
            // as a string.
            int gen = Generation++;
            var services = App.State.Services;
            if (services is null) return;
            JsonObject result;
            try
            {
                // A null Type is sent as an empty string and the first kind as null. The search
                // text is trimmed, and may be null.
                result = (await services.AddonsAsync(page, Type?.ToString() ?? "", Kind.SelectedIndex > 0 ? Kinds[Kind.SelectedIndex].Value : null, Search.Text?.Trim(), gen.ToString())).AsObject();
            }
            catch (ServicesException e)
            {
                Grid.Children.Clear();
                Grid.Children.Add(Ui.State("alert", "Couldn't load this page.", e.Message));
                return;
            }
            // Stale-response guard: if calls A (gen 0) and B (gen 1) overlap, Generation is 2, so
            // when A finishes late, 0 != 1 and it returns without touching the view.
            if (gen != Generation - 1) return;
            Page = page;
            Total = result["total"]?.GetValue<long>() ?? 0;

            Grid.Children.Clear();
            var packs = result["packs"] as JsonArray ?? new JsonArray();
            foreach (var pack in packs)
                if (pack is JsonObject item) Grid.Children.Add(Card(item));
            // Falls back to the number of packs returned, with a floor of 1 so the division below
            // cannot be by zero. For example, Total 45 with pageSize 20 gives 3 pages.
            int pageSize = Math.Max(1, result["pageSize"]?.GetValue<int>() ?? packs.Count);
            int pageCount = (int)Math.Ceiling((double)Total / pageSize);
            Found.Text = Total == 0 ? "Nothing found"
                : Total + (Total == 1 ? " worth installing" : " worth installing") + (pageCount > 1 ? " · page " + (Page + 1) + " of " + pageCount : "");

            Pager.Content = BuildPager(pageSize);
        }

        private Control? BuildPager(int pageSize)
        {
            // Recomputed from the same Total and pageSize as LoadPage, so the pager and the count
            // text agree. A single page needs no pager.
            int pageCount = (int)Math.Ceiling((double)Total / pageSize);
            if (pageCount <= 1) return null;

            var row = Ui.Row(4);
            row.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            var back = Ui.IconBtn("chevron-left", "Previous page", () => _ = LoadPage(Page - 1), "xs");
            // Page numbers are zero-based, so Back is disabled on the first page and Next on the
            // last.
            back.IsEnabled = Page > 0;
            row.Children.Add(back);

            // Always show page 1, the last page, and a window around here — anything further apart gets ellipses.
            var pages = new SortedSet<int> { 0, pageCount - 1 };
            // With Page 5 of 12 pages, the set becomes {0,3,4,5,6,7,11}, shown as 1 … 4 5 6 7 8 …
            // 12.
            for (int p = Math.Max(0, Page - 2); p <= Math.Min(pageCount - 1, Page + 2); p++) pages.Add(p);
            int previous = -1;
            foreach (var p in pages)
            {
                // Starting previous at -1 means page 0 never gets a leading ellipsis. Any jump of
                // more than one page gets one.
                if (p > previous + 1) row.Children.Add(Ui.Margin(Ui.T("…", "dim"), 4, 0));
                var chip = Ui.Classes(new Button { Content = PixelGlassDecor.Behind(Ui.T((p + 1).ToString("0"))), MinWidth = 32, Height = 30, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center }, "xs");
                if (p == Page) chip.Classes.Add("btn-primary");
                // Each button loads its own page index, since the foreach variable is fresh per
                // iteration.
                chip.Click += (_, _) => _ = LoadPage(p);
                row.Children.Add(chip);
                previous = p;
            }
            var next = Ui.IconBtn("chevron-right", "Next page", () => _ = LoadPage(Page + 1), "xs");
            next.IsEnabled = Page < pageCount - 1;
            row.Children.Add(next);

            return row;
        }

        /// <summary>
        /// Gives an empty string for a missing key, a null node, or a value that is not a string,
        /// so card code never sees null.
        /// </summary>
        private static string Str(JsonNode? node, string key) =>
            node?[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

        /// <summary>
        /// Compact counts: 999 stays "999", 1500 becomes "1.5k" and 2,340,000 becomes "2.3M".
        /// </summary>
        private static string Format(long n)
        {
            if (n < 1000) return n.ToString("0");
            if (n < 1000000) return $"{n / 1000d:0.#}k";
            return $"{n / 1e6:0.#}M";
        }

        private Control Card(JsonObject pack)
        {
            // A themed star stays in the well until a thumbnail arrives, and stays for good if
            // none does.
            var icon = new Border { Width = 56, Height = 56, CornerRadius = Tokens.Radius(10), ClipToBounds = true, Child = Icons.Themed("star", "icon-muted", 20, 2) };
            Ui.Classes(icon, "icon-well");
            var thumb = Str(pack, "thumbIcon");
            // Only http(s) thumbnails are fetched, off the UI thread. The finished image is posted
            // back because controls must be changed on the UI thread.
            if (thumb.Length > 0 && thumb.StartsWith("http", StringComparison.Ordinal))
                _ = Task.Run(async () =>
                {
                    var bitmap = await WebImages.GetAsync(thumb, 112);
                    if (bitmap is not null)
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => icon.Child = new Image { Source = bitmap, Stretch = Avalonia.Media.Stretch.UniformToFill });
                });

            var title = Ui.T(Str(pack, "name"), "label");
            title.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            long downloads = pack["downloads"]?.GetValue<long>() ?? 0;
            var type = Str(pack, "type");
            var meta = Ui.T((type.Length > 0 ? type + " · " : "") + Format(downloads) + " downloads", "dim", "xs");
            meta.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            var head = Ui.Cols("56,*", icon, Ui.Col(3, title, meta));
            head.ColumnSpacing = 12;
            head.Children[1].VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

            var summary = new TextBlock { Text = Str(pack, "summary"), TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxLines = 2, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, Height = 34 };
            Ui.Classes(summary, "dim", "xs");

            var link = Str(pack, "link");
            var file = pack["latestFile"] as JsonObject;
            // A pack with a latestFile gets an Install button, whose handler is attached below.
            // Without one, the button only opens the pack's page.
            var install = file is not null
                ? Ui.Btn("Install", "btn-primary", (Action?)null, "xs", "grow")
                : Ui.Btn("Get page", "link-2", () => OpenLink(link), "xs");
            var more = link.Length > 0
                ? Ui.IconBtn("link-2", "Open the MCPEDL page", () => OpenLink(link), "xs", "flex-none")
                : null;
            var actions = Ui.Row(6, install, more!);

            if (file is not null)
                install.Click += async (_, _) => await Install(install, Str(pack, "name"), Str(file, "name"), Str(file, "url"), link);

            return Ui.Card(Ui.Col(12, (Control)head, summary, actions), 16, "addon-card");
        }

        private static void OpenLink(string link)
        {
            // Anything not starting with "http" is ignored, including an empty link.
            if (link.StartsWith("http", StringComparison.Ordinal)) Files.Open(link);
        }

        private async Task Install(Button button, string title, string fileName, string url, string link)
        {
            // Prefixing a dot makes the suffix test accept "mcpedl.com" and its subdomains but
            // reject "notmcpedl.com". Non-https or unparsable URLs just open the pack's page
            // instead.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || !("." + uri.Host).EndsWith(".mcpedl.com", StringComparison.OrdinalIgnoreCase))
            {
                OpenLink(link);
                return;
            }
            // The original content is kept so the finally block can restore it after the progress
            // text.
            var label = button.Content;
            button.IsEnabled = false;
            try
            {
                var cache = Path.Combine(App.Paths.Cache, "downloads");
                Directory.CreateDirectory(cache);
                // GetFileName drops any directory part of the server-supplied name, and invalid
                // characters become underscores. An empty result falls back to "download.zip".
                var safe = new string(Path.GetFileName(fileName).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
                if (safe.Length == 0) safe = "download.zip";
                var path = Path.Combine(cache, safe);

                using (var response = await Http.Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    // Files over a gigabyte are refused only when the server sends a length.
                    // Without one, length stays 0 and no percentage is shown.
                    var length = response.Content.Headers.ContentLength ?? 0;
                    if (length > 1024L * 1024 * 1024) throw new IOException("It's larger than a gigabyte — something's off.");
                    await using var source = await response.Content.ReadAsStreamAsync();
                    await using (var target = File.Create(path))
                    {
                        var buffer = new byte[81920];
                        var read = 0L;
                        for (int got; (got = await source.ReadAsync(buffer)) > 0;)
                        {
                            await target.WriteAsync(buffer.AsMemory(0, got));
                            read += got;
                            // For example, 40 MB read of 80 MB shows "50%".
                            if (length > 0) button.Content = Ui.T(read * 100 / length + "%");
                        }
                    }
                }

                // A download is a pack file itself, a zip holding some, or a zipped pack.
                var found = Unpack(path, cache);
                // Nothing usable means a message plus the pack's page, so the user can fetch it by
                // hand.
                if (found.Count == 0)
                {
                    Overlay.Current.Message("Nothing here installs on this launcher: " + title, "It's still up on MCPEDL if your build can take it.");
                    OpenLink(link);
                    return;
                }

                // Importing needs both a listener to tell and Bedrock data found on this PC.
                // Otherwise everything found goes to the shell below.
                if (installed is not null && BedrockData.OnThisPc() is { } data)
                {
                    // Worlds and templates are never imported here. They are left for the shell.
                    var pending = found.Where(p => !p.EndsWith(".mcworld", StringComparison.OrdinalIgnoreCase) && !p.EndsWith(".mctemplate", StringComparison.OrdinalIgnoreCase)).ToList();
                    var result = await Task.Run(() => data.Import(pending, null));
                    // What remains for the shell is the worlds and templates plus any imported
                    // file whose name the import reports as skipped.
                    found = found.Except(pending).Concat(pending.Where(p => result.Skipped.Contains(Path.GetFileName(p)))).ToList();
                    if (result.Added.Count > 0)
                    {
                        installed(result.Added);
                        App.State.Toast("Installed " + title, "success");
                    }
                }

                // Each file is opened through its shell association, which is expected to be the
                // game itself.
                foreach (var pack in found) Process.Start(new ProcessStartInfo(pack) { UseShellExecute = true });
                if (found.Count > 0) App.State.Toast(title + " — is opening, check the first dialog", "success");
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or InvalidDataException or Win32Exception or UnauthorizedAccessException)
            {
                // Only the listed download, file, archive and process errors become a message. Any
                // other exception propagates after finally runs.
                Overlay.Current.Message("Couldn't install " + title, e.Message);
            }
            finally
            {
                button.Content = label;
                button.IsEnabled = true;
            }
        }

        private static readonly string[] Wanted = [".mcpack", ".mcaddon", ".mcworld", ".mctemplate"];

        private static List<string> Unpack(string file, string cache)
        {
            var extension = Path.GetExtension(file).ToLowerInvariant();
            // A direct pack file needs no unpacking and is returned as it is.
            if (Wanted.Contains(extension)) return [file];
            // Any other non-zip download yields an empty list, which Install reports as nothing
            // installable.
            if (extension != ".zip") return [];

            using var archive = ZipFile.OpenRead(file);
            // Looks through the whole archive for at most 8 non-empty entries with a pack
            // extension.
            var buried = archive.Entries.Where(e => Wanted.Contains(Path.GetExtension(e.Name).ToLowerInvariant()) && e.Length > 0).Take(8).ToList();
            if (buried.Count > 0)
            {
                var extracted = new List<string>();
                foreach (var entry in buried)
                {
                    // Entries are flattened into the cache folder by bare file name, overwriting
                    // any earlier file of that name.
                    var target = Path.Combine(cache, Path.GetFileName(entry.Name));
                    entry.ExtractToFile(target, true);
                    extracted.Add(target);
                }
                return extracted;
            }
            // A plain zip of a pack (manifest at the top or one folder down) is copied as a .mcpack.
            if (!archive.Entries.Any(e => e.FullName.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries) is { Length: <=2 } p && p[^1].Equals("manifest.json", StringComparison.OrdinalIgnoreCase))) return [];
            // The copy sits beside the zip with only the extension changed, replacing any earlier
            // copy.
            var copy = Path.ChangeExtension(file, ".mcpack");
            File.Copy(file, copy, true);
            return [copy];
        }
    }
}
