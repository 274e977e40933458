/*
 * Converts Markdown text, along with the HTML that is often embedded in it, into a tree of
 * Avalonia controls. Render passes the source through Prepare, which rewrites HTML tags as
 * Markdown and decodes entities. Blocks then walks the result line by line and yields block
 * controls: headings, lists, tables, quotes, code and paragraphs. Paragraph and list text goes
 * through ParagraphBody, which moves images into a gallery and hands the remaining text to
 * BodyText. There, an InlineRenderer recursively splits inline markup into styled Runs and records
 * each link span by character offset on the LinkText. Images load after the tree is returned, and
 * a failed load hides its container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace MidnightLauncher.Ui;

// Renders a reduced GitHub-flavoured Markdown subset as native Avalonia controls.
// Deliberately small: headings, bold/italic/strikethrough, inline code, links, images,
// unordered / ordered / task lists, tables and fenced code.
/// <summary>内置 Markdown 预览：标题 / 有序无序列表 / 表格 / 代码块 / 图片。</summary>
public static partial class MarkdownView
{
    // Body text size and line height.
    private const double Body = 13.5;
    private const double BodyLine = 22;

    /// <summary>
    /// Group 1 is the alt text, which may carry a "|width" suffix added by Prepare; group 2 is an
    /// address with no whitespace or ')'. For example, "![logo|120](a.png)" gives alt "logo|120"
    /// and address "a.png".
    /// </summary>
    private static readonly Regex Image = new(@"!\[([^\]\n]*)\]\(([^\s)]+)\)", RegexOptions.Compiled);
    /// <summary>
    /// Matches an image wrapped in link brackets. Group 1 is the inner image markup and group 2 is
    /// the outer link target, as in "[![x](i.png)](page)". Prepare produces this shape when an
    /// anchor wraps an img tag.
    /// </summary>
    private static readonly Regex LinkedImage = new(@"\[\s*(!\[[^\]\n]*\]\([^\s)]+\))\s*\]\(([^\s)]+)\)", RegexOptions.Compiled);
    /// <summary>
    /// Alternatives are tried left to right at each position, so "**a**" is read as bold rather
    /// than two italics, and a bracketed link wins over anything inside it. Singleline lets a span
    /// cross the newlines that WrapLines inserts for hard breaks.
    /// </summary>
    private static readonly Regex Inline = new(
        // Groups as ParseInlines reads them: 1 link text, 2 its address, 3 <autolink>, 4/5 bold,
        // 6 strikethrough, 7/8 italic, 9 code, 10 a bare web address.
        @"\[([^\]]*)\]\(([^)]*)\)|<((?:https?|mailto):[^\s>]+)>|\*\*(.+?)\*\*|__(.+?)__|~~(.+?)~~|\*(.+?)\*|(?<!\w)_(.+?)_(?!\w)|`([^`]+)`|(https?://[^\s<>()]+)",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>把 Markdown 文本渲染为一棵 Avalonia 控件树。</summary>
    public static Control Render(string source)
    {
        // Null controls are skipped. The Spacing of 10 is the only vertical gap between blocks,
        // apart from their own margins.
        var stack = new StackPanel { Spacing = 10 };
        foreach (var control in Blocks(Prepare(source ?? "")))
            if (control != null) stack.Children.Add(control);

        // The first block should not push the content down with its top margin.
        if (stack.Children.Count > 0)
        {
            var first = stack.Children[0];
            // Only the top margin is zeroed and the sides and bottom are kept. For example, a
            // leading level-2 heading would otherwise start 16 units down.
            first.Margin = new Thickness(first.Margin.Left, 0, first.Margin.Right, first.Margin.Bottom);
        }
        return stack;
    }

    // Normalise before tokenising: turn the HTML that READMEs embed into Markdown.
    private static string Prepare(string s)
    {
        // Line endings are unified first because every later step, and Blocks, splits on '\n'
        // alone.
        s = s.Replace("\r\n", "\n").Replace('\r', '\n').Replace("<hr />", "---");
        // Comments are stripped before any tag rewriting, so commented-out HTML never turns into
        // visible Markdown.
        s = Regex.Replace(s, @"<!--[\s\S]*?-->", "");
        s = Regex.Replace(s, @"(?i)<(script|style)\b[\s\S]*?</\1>", "");
        // Inner tags are removed and entities decoded inside code, and the result is wrapped in
        // backticks. This must run before the catch-all tag removal near the end, which would
        // otherwise drop the code tags and leave plain text.
        s = Regex.Replace(s, @"(?i)<code>([\s\S]*?)</code>",
            m => "`" + WebUtility.HtmlDecode(Regex.Replace(m.Groups[1].Value, @"<[^>]+>", "")) + "`");
        // An img without src vanishes. "]" and "|" are removed from alt because the first would
        // end the alt text and the second is the width separator. Spaces in src become %20 because
        // the Image regex forbids whitespace in addresses. For example, src "a b.png", alt "Logo"
        // and width "200" become "![Logo|200](a%20b.png)".
        s = Regex.Replace(s, @"(?i)<img\b([^>]*)>", m =>
        {
            var attrs = m.Groups[1].Value;
            var src = Attr(attrs, "src");
            if (src.Length == 0) return "";
            var alt = Attr(attrs, "alt").Replace("]", "").Replace("|", "");
            var width = Attr(attrs, "width");
            return $"![{alt}{(Regex.IsMatch(width, @"^\d+$") ? "|" + width : "")}]({src.Replace(" ", "%20")})";
        });
        // Group 1 holds a video element's attributes and group 2 a standalone source tag's
        // attributes. A protocol-relative "//" address gets https, anything not starting with
        // "http" is dropped, and the label depends on whether the address contains ".mp4".
        s = Regex.Replace(s, @"(?i)<video\b([^>]*)>[\s\S]*?</video>|<source\b([^>]*)>", m =>
        {
            var url = Attr(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, "src");
            if (url.StartsWith("//")) url = "https:" + url;
            if (!url.StartsWith("http")) return "";
            return $"\n\n[{(url.Contains(".mp4") ? "▶ Video" : "Media")}]({url})\n\n";
        });
        // This runs after the img rewrite, so an anchor around an image becomes
        // "[![..](..)](href)", which ParagraphBody's LinkedImage pattern picks up. Without an
        // href, only the inner text is kept.
        s = Regex.Replace(s, @"(?i)<a\b([^>]*)>([\s\S]*?)</a>", m =>
        {
            var href = Attr(m.Groups[1].Value, "href");
            var text = m.Groups[2].Value.Trim();
            if (href.Length == 0) return text;
            return $"[{text}]({href.Replace(" ", "%20")})";
        });
        // Inner whitespace is collapsed so the heading stays on one line, because Blocks only
        // recognises a heading within a single line. The blank lines around it stop it from
        // merging with neighbouring paragraphs.
        s = Regex.Replace(s, @"(?i)<h([1-6])[^>]*>([\s\S]*?)</h\1>",
            m => "\n\n" + new string('#', int.Parse(m.Groups[1].Value)) + " " + Regex.Replace(m.Groups[2].Value, @"\s+", " ").Trim() + "\n\n");
        // A break becomes two trailing spaces plus a newline, which WrapLines treats as a hard
        // line break.
        s = Regex.Replace(s, @"(?i)<br\s*/?>", "  \n");
        // Each li opener starts a new "- " list line. List closers and ul/ol tags on the next
        // rules become plain newlines.
        s = Regex.Replace(s, @"(?i)<li\b[^>]*>\s*", "\n- ");
        s = Regex.Replace(s, @"(?i)<hr\b[^>]*>", "\n\n---\n\n");
        s = Regex.Replace(s, @"(?i)</li>|</?[uo]l\b[^>]*>", "\n");
        // Block containers turn into blank lines so the content on either side ends up in separate
        // paragraphs.
        s = Regex.Replace(s, @"(?i)</?(?:p|div|center|details|table|picture)\b[^>]*>", "\n\n");
        // Each line of the quote gets a "> " prefix so Blocks gathers it into one BlockQuote.
        s = Regex.Replace(s, @"(?i)<blockquote\b[^>]*>([\s\S]*?)</blockquote>",
            m => "\n\n" + string.Join("\n", m.Groups[1].Value.Trim().Split('\n').Select(line => "> " + line.Trim())) + "\n\n");
        s = Regex.Replace(s, @"(?i)<summary\b[^>]*>([\s\S]*?)</summary>",
            m => "\n\n**" + m.Groups[1].Value.Trim() + "**\n\n");
        // Three or more newlines collapse to one blank line. Tabs become single spaces, which also
        // affects the indent width that ListItem captures for nesting.
        s = Regex.Replace(s, @"\n{3,}", "\n\n");
        s = Regex.Replace(s, @"\t", " ");
        // Inline tags become emphasis markers around the trimmed content, so the markers sit
        // directly against the text.
        s = Regex.Replace(s, @"(?i)<(strong|b)>([\s\S]*?)</\1>", m => Wrap(m.Groups[2].Value, "**"));
        s = Regex.Replace(s, @"(?i)<(em|i)>([\s\S]*?)</\1>", m => Wrap(m.Groups[2].Value, "*"));
        s = Regex.Replace(s, @"(?i)<(del|s|strike)>([\s\S]*?)</\1>", m => Wrap(m.Groups[2].Value, "~~"));
        s = Regex.Replace(s, @"(?i)<kbd>([\s\S]*?)</kbd>", m => "`" + m.Groups[1].Value + "`");
        // Removes every remaining tag. The lookahead spares "<http...>" and "<mailto:...>"
        // autolinks, which Inline group 3 still needs. This must stay after all the specific
        // rewrites.
        s = Regex.Replace(s, @"</?(?!(?:https?|mailto):)[a-zA-Z][\w-]*(?:\s[^<>]*)?/?>", "");
        // Entities are decoded only after tag removal, so an encoded "&lt;b&gt;" shows as text
        // instead of being stripped as a tag. Non-breaking spaces become ordinary spaces.
        return WebUtility.HtmlDecode(s).Replace('\u00A0', ' ');
    }

    /// <summary>
    /// When the content is blank, the original text is returned without markers, so an empty
    /// emphasis tag adds no stray asterisks or tildes.
    /// </summary>
    private static string Wrap(string text, string marker)
    {
        var trimmed = text.Trim();
        if (trimmed.Length != 0) return marker + trimmed + marker;
        return text;
    }

    private static string Attr(string s, string name)
    {
        // The lookbehind stops "src" from matching inside "data-src". Double-quoted, single-quoted
        // and unquoted values are accepted, in that order of group preference. The result is
        // decoded and trimmed, and it is "" when the attribute is absent. The name is inserted
        // into the pattern unescaped.
        var m = Regex.Match(s, "(?<![\\w-])" + name + "\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]*))");
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value
            : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value).Trim() : "";
    }

    // Split the source into block-level controls, one line at a time.
    private static IEnumerable<Control> Blocks(string text)
    {
        var lines = text.Split('\n');
        var paragraph = new List<string>();

        // Flush is a lazy iterator, but every call site enumerates it at once. This joins and
        // clears the pending lines before the next block is emitted, so paragraph text never leaks
        // into a later block.
        IEnumerable<Control> Flush()
        {
            if (paragraph.Count == 0) yield break;
            var joined = WrapLines(paragraph);
            paragraph.Clear();
            foreach (var control in ParagraphBody(joined, "TextSecondary")) yield return control;
        }

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var trimmed = line.Trim();

            // Fenced code block: everything until the closing fence.
            if (trimmed.StartsWith("```") || trimmed.StartsWith("~~~"))
            {
                foreach (var c in Flush()) yield return c;
                // The closing fence must start with the same three characters, so a ``` block is
                // not closed by ~~~. An unclosed fence consumes every remaining line. On exit, i
                // rests on the closing line, and the loop's i++ steps past it.
                var fence = trimmed[..3];
                var code = new List<string>();
                i++;
                while (i < lines.Length && !lines[i].Trim().StartsWith(fence)) code.Add(lines[i++]);
                yield return CodeBlock(string.Join("\n", code));
                continue;
            }

            // Blank line ends the current paragraph.
            if (trimmed.Length == 0 || trimmed == "\\" || trimmed == "***")
            {
                foreach (var c in Flush()) yield return c;
                continue;
            }

            // Horizontal rule.
            if (Regex.IsMatch(trimmed, @"^(?:-{3,}|\*{3,}|_{3,})$"))
            {
                foreach (var c in Flush()) yield return c;
                yield return new Border { Height = 4 };
                continue;
            }

            // ATX heading (#..######).
            var heading = Regex.Match(trimmed, @"^(#{1,6})\s+(.+?)\s*#*$");
            if (heading.Success)
            {
                foreach (var c in Flush()) yield return c;
                yield return Heading(heading.Groups[2].Value, heading.Groups[1].Value.Length);
                continue;
            }

            // Setext underline following the current paragraph.
            if (paragraph.Count > 0 && Regex.IsMatch(trimmed, @"^=+$|^-+$"))
            {
                var content = WrapLines(paragraph);
                paragraph.Clear();
                yield return Heading(content, trimmed[0] == '=' ? 1 : 2);
                continue;
            }

            // Blockquote.
            if (trimmed.StartsWith(">"))
            {
                foreach (var c in Flush()) yield return c;
                var body = new List<string>();
                // Gathers consecutive quoted lines and strips one '>' plus one optional space from
                // each. The content is rendered by recursing into Blocks, so nested quotes and
                // lists work. The i-- undoes the extra step so the loop's i++ lands on the first
                // unquoted line.
                while (i < lines.Length && lines[i].TrimStart().StartsWith(">"))
                    body.Add(Regex.Replace(lines[i++].TrimStart(), @"^>\s?", ""));
                i--;
                yield return BlockQuote(string.Join("\n", body));
                continue;
            }

            // List: consecutive items, with wrapped continuation lines.
            if (ListItem().IsMatch(line))
            {
                foreach (var c in Flush()) yield return c;
                var items = new List<(int Indent, string Marker, string Text)>();
                while (i < lines.Length)
                {
                    var item = ListItem().Match(lines[i]);
                    if (item.Success)
                    {
                        items.Add((item.Groups[1].Value.Length, item.Groups[2].Value, item.Groups[3].Value.Trim()));
                        i++;
                    }
                    else if (items.Count > 0 && lines[i].Trim().Length > 0
                        && (lines[i].StartsWith("  ") || !IsBlockMarkdownStart(lines[i].Trim())))
                    {
                        // GitHub list items can continue on an indented/wrapped line.
                        var last = items[^1];
                        items[^1] = (last.Indent, last.Marker, last.Text + (last.Text.EndsWith("  ") ? "\n" : " ") + lines[i].Trim());
                        i++;
                    }
                    else break;
                }
                i--;
                yield return List(items);
                continue;
            }

            // Table: a header row, an alignment separator row, then data rows.
            if (trimmed.StartsWith("|") && i + 1 < lines.Length
                && Regex.IsMatch(lines[i + 1].Trim(), @"^\|?[\s:|-]+\|[\s:|-]*$"))
            {
                foreach (var c in Flush()) yield return c;
                var rows = new List<string[]>();
                while (i < lines.Length && lines[i].Trim().StartsWith("|"))
                {
                    var row = lines[i].Trim();
                    if (!Regex.IsMatch(row, @"^\|?[\s:|-]+\|[\s:|-]*$"))
                        rows.Add(row.Trim('|').Split('|').Select(cell => cell.Trim()).ToArray());
                    i++;
                }
                i--;
                yield return Table(rows);
                continue;
            }

            // Any other line joins the pending paragraph until a blank line or a block start
            // flushes it.
            paragraph.Add(line);
        }

        foreach (var c in Flush()) yield return c;
    }

    /// <summary>
    /// Used only to decide whether an unindented line continues a list item or starts a new block.
    /// </summary>
    private static bool IsBlockMarkdownStart(string line) =>
        line.StartsWith("#") || line.StartsWith(">") || line.StartsWith("```") || line.StartsWith("|") || ListItem().IsMatch(line);

    /// <summary>
    /// A line ending in two spaces or a backslash is joined to the next with "\n", and any other
    /// line with a space. The backslash itself is removed. For example, ["a  ", "b"] gives "a\nb",
    /// while ["a", "b"] gives "a b". No separator follows the last line.
    /// </summary>
    private static string WrapLines(IEnumerable<string> lines)
    {
        var builder = new StringBuilder();
        var buffer = lines.ToList();
        for (int i = 0; i < buffer.Count; i++)
        {
            var line = buffer[i];
            // This is computed before trimming, because Trim would remove the two trailing spaces
            // that signal the break.
            var nextBlock = line.EndsWith("  ") || line.TrimEnd().EndsWith("\\");
            var current = line.Trim();
            if (current.EndsWith("\\")) current = current[..^1].TrimEnd();
            builder.Append(current);
            if (i < buffer.Count - 1) builder.Append(nextBlock ? "\n" : " ");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Group 1 is the indent, group 2 is the marker ('-', '+', '*', or one to three digits followed
    /// by '.' or ')'), and group 3 is the text. At least one whitespace character must follow the
    /// marker, so "**bold**" and "---" are not items.
    /// </summary>
    [GeneratedRegex(@"^(\s*)([-+*]|\d{1,3}[.)])\s+(.*)$")]
    private static partial Regex ListItem();

    // One paragraph: its text, then the images it contained as a gallery.
    private static IEnumerable<Control> ParagraphBody(string markup, string colorKey = "TextDim")
    {
        var pictures = new List<(string Url, string Alt, int Width, string Link)>();
        var text = LinkedImage.Replace(markup, m =>
        {
            var image = Image.Match(m.Groups[1].Value);
            if (image.Success)
                pictures.Add((ResolveUrl(image.Groups[2].Value), AltText(image.Groups[1].Value), Int(image.Groups[1].Value), ResolveUrl(m.Groups[2].Value)));
            return " ";
        });
        text = Image.Replace(text, m =>
        {
            pictures.Add((ResolveUrl(m.Groups[2].Value), AltText(m.Groups[1].Value), Int(m.Groups[1].Value), null));
            return " ";
        });

        // Text is emitted only if something other than whitespace and zero-width spaces remains,
        // so an image-only paragraph yields just the gallery, placed after any text.
        if (text.Trim().Length > 0 && Regex.Replace(text, @"[\s\u200B]+", "").Length > 0)
            yield return BodyText(text.Trim(), Body, BodyLine, FontWeight.Normal, colorKey);
        if (pictures.Count > 0)
            yield return Gallery(pictures);
    }

    private static string AltText(string value) => value.Split('|')[0];

    /// <summary>
    /// Reads the "|N" width suffix from alt text: "logo|120" gives 120, while "logo" or "a|b|c"
    /// gives 0, meaning no width cap.
    /// </summary>
    private static int Int(string value)
    {
        var parts = value.Split('|');
        return parts.Length == 2 && int.TryParse(parts[1], out var result) ? result : 0;
    }

    private static string ResolveUrl(string url) => url.StartsWith("//") ? "https:" + url : url;

    private static Control Gallery(List<(string Url, string Alt, int Width, string Link)> pictures)
    {
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6 };
        // A lone image is rendered large and stretched, while several images are rendered as small
        // tiles that wrap.
        foreach (var (url, alt, width, link) in pictures) wrap.Children.Add(Picture(url, alt, width, link, pictures.Count == 1));
        if (pictures.Count == 1) wrap.Margin = new Thickness(0, 8, 0, 0);
        return wrap;
    }

    // Load asynchronously; a missing image collapses instead of leaving a blank box.
    private static Control Picture(string url, string alt, int width, string link, bool center)
    {
        // A lone image is capped at 460 in height and a tile at 240. A width from the alt suffix
        // also caps the width.
        var holder = new AnimatedImage
        {
            MaxHeight = center ? 460 : 240
        };
        if (width > 0)
            holder.MaxWidth = width;

        // The frame is a placeholder while loading: 120 tall and stretched for a lone image, or 20
        // by 60 for a tile. LoadAsync later resets these sizes.
        var frame = new Border
        {
            CornerRadius = Design.Tokens.Radius(center ? 12 : 4),
            ClipToBounds = true,
            Height = center ? 120 : 20,
            Width = center ? double.NaN : 60,
            HorizontalAlignment = center ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
        };
        Ui.Classes(frame, "img-frame");

        Control content = frame;
        if (center)
        {
            // The ring sits above the frame so its outline shows over the image edges. Because it
            // is not hit-testable, clicks still reach the frame's handler.
            var ring = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = frame.CornerRadius,
                IsHitTestVisible = false,
            };
            ring.Bind(Border.BorderBrushProperty, ring.GetResourceObservable("Border"));
            var overlay = new Panel();
            overlay.Children.Add(frame);
            overlay.Children.Add(ring);
            content = overlay;
        }

        // Only http and https targets become clickable, and they open on release of the left
        // button.
        if (link != null && (link.StartsWith("http://") || link.StartsWith("https://")))
        {
            frame.Cursor = new Cursor(StandardCursorType.Hand);
            frame.PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Left) Files.Open(link); };
        }

        Avalonia.Automation.AutomationProperties.SetName(frame, alt);
        // Loading is not awaited, so the control is returned at once and fills in later.
        _ = LoadAsync(frame, content, holder, url, center);
        return content;
    }

    private static async Task LoadAsync(Border slot, Control clip, AnimatedImage holder, string url, bool hero)
    {
        // Non-web addresses and .svg files hide the whole returned control, including the ring,
        // instead of leaving an empty placeholder.
        if (!(url.StartsWith("http://") || url.StartsWith("https://")) || url.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)) { clip.IsVisible = false; return; }

        var bytes = await WebImages.GetBytesAsync(url);
        if (bytes is null || !await holder.LoadAsync(bytes, hero ? 1400 : 700)) { clip.IsVisible = false; return; }

        // Restores automatic sizing so the loaded image sets the frame's size, then installs the
        // image as the frame's child.
        slot.Height = double.NaN;
        slot.Width = double.NaN;
        slot.HorizontalAlignment = HorizontalAlignment.Left;
        clip.HorizontalAlignment = HorizontalAlignment.Left;
        slot.Background = null;
        slot.Child = holder;
        slot.Clip = null;
        // The clip is rebuilt on every resize from the current bounds, using the top-left corner
        // radius for both radii.
        slot.SizeChanged += (_, _) => slot.Clip = new Avalonia.Media.RectangleGeometry(new Rect(slot.Bounds.Size), slot.CornerRadius.TopLeft, slot.CornerRadius.TopLeft);
        Ui.FadeIn(slot, 0, 160);
    }

    // ----- Block renderers -------------------------------------------------

    private static Control Heading(string raw, int level)
    {
        // Levels 4 to 6 use the body size. Line height is size × 1.4 rounded up, so level 1 gets
        // ceil(26.6) = 27.
        var size = level switch { 1 => 19.0, 2 => 16.0, 3 => 14.5, _ => Body };
        var tb = BodyText(raw, size, Math.Ceiling(size * 1.4), FontWeight.SemiBold, "Text");
        // Levels 1 to 3 get 16 above and the rest get 8. Render clears this margin when the
        // heading is the first block.
        tb.Margin = new Thickness(0, level <= 3 ? 16 : 8, 0, 2);
        return tb;
    }

    private static Control BlockQuote(string raw)
    {
        var panel = new StackPanel { Spacing = 8 };
        foreach (var c in Blocks(raw)) if (c != null) panel.Children.Add(c);

        var border = new Border
        {
            Child = panel,
            Padding = new Thickness(14, 10),
            BorderThickness = new Thickness(1),
            CornerRadius = Design.Tokens.Radius(10)
        };
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("ControlHover"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Border"));
        return border;
    }

    private static Control CodeBlock(string code)
    {
        // Trailing newlines are trimmed so a closing fence adds no empty line. With wrapping off
        // and vertical scrolling disabled, long lines scroll sideways while the block grows to its
        // full height.
        var text = new SelectableTextBlock
        {
            Text = code.TrimEnd('\n'),
            FontFamily = new FontFamily("Consolas, 'Cascadia Mono', 'Courier New', monospace"),
            FontSize = 12,
            LineHeight = 18,
            TextWrapping = TextWrapping.NoWrap,
        };
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextSecondary"));

        var scroll = new ScrollViewer { Content = text, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

        var border = new Border
        {
            Child = scroll,
            Padding = new Thickness(12, 10),
            CornerRadius = Design.Tokens.Radius(8),
            BorderThickness = new Thickness(1),
        };
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("ControlHover"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Border"));
        return border;
    }

    private static Control List(List<(int Indent, string Marker, string Text)> items)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Margin = new Thickness(0, 2, 0, 0);
        // Nesting depth is the rank of an item's indent among the distinct indents in this list.
        // Indents 0, 3 and 6 give levels 0, 1 and 2, and indents 0 and 4 give levels 0 and 1.
        var levels = items.Select(x => x.Indent).Distinct().OrderBy(x => x).ToList();
        int counter = 0;
        foreach (var item in items)
        {
            var (indent, marker, raw) = item;
            int level = levels.IndexOf(indent);

            bool ordered = char.IsDigit(marker[0]);
            // Ordered items show the number written in the source, so "1." "1." "1." displays 1,
            // 1, 1. Unordered items reset the counter to 0.
            counter = ordered ? (int.TryParse(marker.TrimEnd('.', ')'), out var parsed) ? parsed : counter + 1) : 0;

            Control bullet;
            if (ordered)
            {
                bullet = new TextBlock { Text = counter + ".", FontSize = Body, VerticalAlignment = VerticalAlignment.Top, LineHeight = BodyLine,
                    FontWeight = FontWeight.SemiBold };
                bullet.Bind(TextBlock.ForegroundProperty, bullet.GetResourceObservable("AccentText"));
            }
            else
            {
                // A top-level bullet is a filled dot. Deeper levels get an outlined ring, because
                // the accent brush goes to the border instead of the background.
                bullet = new Border
                {
                    Width = 5, Height = 5, CornerRadius = new CornerRadius(2.5),
                    VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 8.5, 0, 0),
                    BorderThickness = new Thickness(level == 0 ? 0 : 1.2),
                };
                bullet.Bind(level == 0 ? Border.BackgroundProperty : Border.BorderBrushProperty,
                    bullet.GetResourceObservable("AccentText"));
            }

            // A task marker at the start of the item becomes "✘ " when unchecked or "✓ " when
            // checked.
            var checkbox = Regex.Replace(raw, @"^\[([ xX])\]\s+", m =>
                (m.Groups[1].Value == " " ? "✘ " : "✓ "));

            var body = new StackPanel { Spacing = 6 };
            foreach (var child in ParagraphBody(checkbox, "Text")) if (child != null) body.Children.Add(child);

            var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse(ordered ? "26,*" : "18,*") };
            // Each level indents by 18. Ordered items use a 26-wide bullet column to fit the
            // number, and unordered items an 18-wide one.
            grid.Margin = new Thickness(level * 18, 0, 0, 0);
            Grid.SetColumn(body, 1);
            grid.Children.Add(bullet);
            grid.Children.Add(body);
            panel.Children.Add(grid);
        }
        return panel;
    }

    private static Control Table(List<string[]> rows)
    {
        // The widest row sets the column count, and no rows gives an empty Panel. The last column
        // is weighted 1.3, so three columns become "*,*,1.3*".
        int columns = rows.Count == 0 ? 0 : rows.Max(r => r.Length);
        if (columns == 0) return new Panel();

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(
            string.Join(",", Enumerable.Repeat("*", columns - 1).Append("1.3*"))) };
        for (int r = 0; r < rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (int c = 0; c < rows[r].Length; c++)
            {
                var cell = BodyText(rows[r][c], 12.5, 18, r == 0 ? FontWeight.SemiBold : FontWeight.Normal, r == 0 ? "Text" : "TextSecondary");
                var box = new Border { Child = cell, Padding = new Thickness(10, 7) };
                if (r == 0) box.Bind(Border.BackgroundProperty, box.GetResourceObservable("ControlHover"));
                Grid.SetRow(box, r); Grid.SetColumn(box, c);
                grid.Children.Add(box);
            }
            // When the header row is shorter than the table, one shaded border spans the missing
            // columns so the header shading covers the full width. Short data rows simply leave
            // empty cells.
            if (r == 0 && rows[r].Length < columns)
            {
                var rest = new Border();
                rest.Bind(Border.BackgroundProperty, rest.GetResourceObservable("ControlHover"));
                Grid.SetColumn(rest, rows[r].Length); Grid.SetColumnSpan(rest, columns - rows[r].Length);
                grid.Children.Add(rest);
            }
        }

        var border = new Border
        {
            Child = grid,
            CornerRadius = Design.Tokens.Radius(10),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
        };
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Border"));
        return border;
    }

    // Build one inline-formatted run block. Links are recorded and opened on click.
    private static LinkText BodyText(string raw, double size, double line, FontWeight weight, string brush)
    {
        var tb = new LinkText
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = size, LineHeight = line, FontWeight = weight,
            VerticalAlignment = VerticalAlignment.Top,
            TextTrimming = TextTrimming.None,
        };
        tb.Bind(TextBlock.ForegroundProperty, tb.GetResourceObservable(brush));

        // Each text block gets its own renderer, so link offsets count from the start of this
        // block's text.
        var parser = new InlineRenderer(tb);
        parser.ParseInlines(raw, InlineStyle.None, null);
        return tb;
    }

    [Flags]
    private enum InlineStyle { None = 0, Bold = 1, Italic = 2, Code = 4, Strikethrough = 8 }

    // Splits inline markdown into styled Runs.
    private sealed class InlineRenderer
    {
        private readonly LinkText target;
        /// <summary>
        /// The number of characters emitted as Runs so far. It is the start position of the next
        /// link span and must stay equal to the total length of the Runs already added.
        /// </summary>
        private int offset;

        public InlineRenderer(LinkText target) => this.target = target;

        public void ParseInlines(string text, InlineStyle style, string link = null)
        {
            // Text between matches is emitted with the current style and link. Markup found inside
            // bold, italic, strikethrough or link text is parsed again with the combined style.
            int last = 0;
            foreach (Match m in Inline.Matches(text))
            {
                if (m.Index > last) Plain(text[last..m.Index], style, link);

                if (m.Groups[1].Success)
                {
                    // Explicit link overrides any enclosing bare-URL target.
                    var href = ResolveUrl(m.Groups[2].Value);
                    // A non-web href such as "page.md" keeps the enclosing link, which is null at
                    // the top level, so the text renders without a link. For example, "**see
                    // [docs](page.md)**" recurses into bold, then into the link, giving bold plain
                    // text.
                    bool web = href.StartsWith("http://") || href.StartsWith("https://");
                    ParseInlines(m.Groups[1].Value, style, web ? href : link);
                }
                else if (m.Groups[3].Success)
                    Plain(m.Groups[3].Value, style, m.Groups[3].Value);
                else if (m.Groups[4].Success || m.Groups[5].Success)
                    ParseInlines(m.Groups[4].Success ? m.Groups[4].Value : m.Groups[5].Value,
                           style | InlineStyle.Bold, link);
                else if (m.Groups[6].Success)
                    ParseInlines(m.Groups[6].Value, style | InlineStyle.Strikethrough, link);
                else if (m.Groups[7].Success || m.Groups[8].Success)
                    ParseInlines(m.Groups[7].Success ? m.Groups[7].Value : m.Groups[8].Value, style | InlineStyle.Italic, link);
                else if (m.Groups[9].Success)
                    Plain(m.Groups[9].Value, style | InlineStyle.Code, link);
                else if (m.Groups[10].Success)
                    Plain(m.Groups[10].Value, style, link ?? m.Groups[10].Value);

                last = m.Index + m.Length;
            }

            if (last < text.Length) Plain(text[last..], style, link);
        }

        private void Plain(string text, InlineStyle style, string link)
        {
            text = Regex.Replace(text, @"\s*<br\s*/?>\s*", "\n");
            // Headings and table cells reach BodyText without going through ParagraphBody, so
            // image markup is blanked here instead of showing as literal text. Code spans keep it
            // verbatim.
            if ((style & InlineStyle.Code) == 0) text = Regex.Replace(text, @"!\[[^\]\n]*\]\([^\s)]+\)", " ");
            // An empty fragment adds no Run and leaves offset unchanged, keeping link spans
            // aligned.
            if (text.Length == 0) return;

            var run = new Run(text);
            if ((style & InlineStyle.Bold) != 0) run.FontWeight = FontWeight.SemiBold;
            if ((style & InlineStyle.Italic) != 0) run.FontStyle = FontStyle.Italic;
            if ((style & InlineStyle.Strikethrough) != 0) run.TextDecorations = TextDecorations.Strikethrough;
            if ((style & InlineStyle.Code) != 0)
            {
                run.FontFamily = new FontFamily("Consolas, 'Cascadia Mono', 'Courier New', monospace");
                // Code text is one size smaller than the surrounding block.
                run.FontSize = target.FontSize - 1;
                run.Bind(Run.BackgroundProperty, target.GetResourceObservable("ControlHover"));
            }

            if (link != null)
            {
                run.Bind(Run.ForegroundProperty, target.GetResourceObservable("AccentText"));
                // The underline replaces any strikethrough already set on this Run.
                run.TextDecorations = TextDecorations.Underline;
                // Records the start, length and target of the span. The span starts at offset
                // before this Run's length is added.
                target.Links.Add((offset, text.Length, link));
            }

            target.Inlines!.Add(run);
            offset += text.Length;
        }
    }
}
