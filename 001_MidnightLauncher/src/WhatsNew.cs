using MidnightLauncher.Ui;
using Avalonia.Controls;
using Resources;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace MidnightLauncher;

/// <summary>
/// Surfaces the release notes embedded for the running version.
/// </summary>
public static class WhatsNew
{
    /// <summary>The embedded notes, or null if the manifest resource is missing.</summary>
    public static string? Notes()
    {
        using Stream? stream = typeof(WhatsNew).Assembly.GetManifestResourceStream(StringTable.fC());
        if (stream == null) return null;

        using StreamReader reader = new(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>On the first launch after an update, show what changed.</summary>
    public static async Task ShowIfNewAsync()
    {
        string version = Midnight.Launcher.Net.Http.Version;
        if (App.State.Core.Settings.NotesSeen == version) return;

        string? notes = Notes();
        // When no overlay exists yet, or a dialog is already open, nothing is marked as seen, so
        // the notes are tried again on the next call.
        if (notes == null || Overlay.Current == null || Overlay.Current.HasDialog) return;

        // Mark it before showing, so the notes aren't shown again.
        App.State.Core.Settings.NotesSeen = version;
        App.State.Core.SaveSettings();

        await Overlay.Current.Show(StringTable.aaS() + version, Body(notes), new[] { (StringTable.gj(), StringTable.gS(), StringTable.bF()) });
    }

    /// <summary>
    /// Opens the embedded notes on request, whether or not they were seen already.
    /// Shows a message instead when the notes are missing.
    /// </summary>
    public static async Task ShowAsync()
    {
        string version = Midnight.Launcher.Net.Http.Version;

        if (MidnightLauncher.Ui.Overlay.Current != null && Notes() is { } notes)
            _ = await MidnightLauncher.Ui.Overlay.Current.Show(StringTable.aaS() + version, Body(notes), new[] { (StringTable.gj(), StringTable.gS(), StringTable.bF()) });
        else if (MidnightLauncher.Ui.Overlay.Current != null)
            MidnightLauncher.Ui.Overlay.Current.Message(
                StringTable.aaS() + version,
                StringTable.aas());
    }

    /// <summary>
    /// The notes rendered as markdown. Wrapped bullet lines are rejoined first, so the
    /// renderer doesn't treat each wrapped line as its own paragraph.
    /// </summary>
    public static Control Body(string notes)
    {
        List<string> lines = new();
        foreach (string line in notes.Replace(StringTable.fc(), StringTable.O()).Split('\n'))
        {
            // Lines with this prefix are dropped entirely before joining.
            if (line.StartsWith(StringTable.fD())) continue;

            string item = line.Trim();
            bool starter = item.StartsWith('#') || item.StartsWith(StringTable.fd()) || item.StartsWith(StringTable.fE());
            // A non-empty line that starts no bullet or heading is appended to the line before it.
            // This only happens when that earlier line is neither blank nor a heading, so blank
            // lines still separate paragraphs.
            if (item.Length > 0
                && !starter                              // a new bullet or heading
                && lines.Count > 0
                && lines[^1].Trim().Length > 0           // not the paragraph break itself
                && !lines[^1].TrimStart().StartsWith('#'))
                lines[^1] += StringTable.S() + item;            // CONTINUATION of a wrapped bullet
            else
                lines.Add(line);
        }

        Control body = MarkdownView.Render(string.Join(StringTable.Dy(), lines).Trim());

        // The Tag carries a number, 600, as a double. How it is used is decided by whoever reads
        // Tag.
        body.Tag = 600d;

        return body;
    }
}
