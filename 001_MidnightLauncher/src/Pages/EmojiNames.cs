using System.Text.RegularExpressions;
using Avalonia.Controls;

namespace MidnightLauncher.Pages;

/// <summary>Turns a typed :name: into its emoji in a chat box, e.g. ":fire:" into 🔥; unknown names stay as typed.</summary>
static class EmojiNames
{
    static readonly Dictionary<string, string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["smile"] = "😄", ["joy"] = "😂", ["wink"] = "😉", ["cool"] = "😎", ["cry"] = "😢", ["thinking"] = "🤔",
        ["heart"] = "❤️", ["fire"] = "🔥", ["star"] = "⭐", ["sparkles"] = "✨", ["tada"] = "🎉", ["skull"] = "💀",
        ["thumbsup"] = "👍", ["thumbsdown"] = "👎", ["clap"] = "👏", ["wave"] = "👋", ["eyes"] = "👀", ["gg"] = "🏆",
    };
    static readonly Regex Name = new(":([a-z0-9_]+):", RegexOptions.IgnoreCase);

    public static void Attach(TextBox box) => box.TextChanged += (_, _) =>
    {
        if (box.Text is not { } text || !text.Contains(':')) return;
        var replaced = Name.Replace(text, m => Known.GetValueOrDefault(m.Groups[1].Value, m.Value));
        if (replaced == text) return;
        // The caret keeps its place after the shortened text.
        int caret = box.CaretIndex + replaced.Length - text.Length;
        box.Text = replaced;
        box.CaretIndex = Math.Clamp(caret, 0, replaced.Length);
    };
}
