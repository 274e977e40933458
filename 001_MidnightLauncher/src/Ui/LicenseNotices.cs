/*
 * Looks for license files in a folder under the application's base directory, falling back to a
 * nested path when it is absent, and sorts them by file name. It then shows them in an overlay
 * with a combo box that reads the chosen file asynchronously into the text area, or shows a single
 * notice paragraph when no files exist.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;

namespace MidnightLauncher.Ui;

/// <summary>The launcher's third-party license files, shown one at a time through a picker.</summary>
public static class LicenseNotices
{
    public static void Show()
    {
        string directory = Path.Combine(AppContext.BaseDirectory, Resources.StringTable.La());
        if (!Directory.Exists(directory))
            directory = Path.Combine(AppContext.BaseDirectory, Resources.StringTable.kG(), Resources.StringTable.LB(), Resources.StringTable.La());
        string[] paths = Directory.Exists(directory)
            ? Directory.GetFiles(directory).OrderBy(Path.GetFileName).ToArray()
            : Array.Empty<string>();

        ContentControl text = new();
        ComboBox picker = new()
        {
            ItemsSource = paths.Select(Path.GetFileNameWithoutExtension).ToArray(),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            MaxDropDownHeight = 260,
        };
        // The handler is attached before SelectedIndex is set below, so the initial selection also
        // loads its file.
        picker.SelectionChanged += async (_, _) =>
        {
            // A cleared selection has index -1, which yields null here, so nothing is loaded.
            string? selected = paths.ElementAtOrDefault(picker.SelectedIndex);
            if (selected == null) return;
            text.Content = Ui.Paragraph(await File.ReadAllTextAsync(selected), Resources.StringTable.K(), Resources.StringTable.F());
        };

        if (paths.Length == 0) text.Content = Ui.Paragraph(Resources.StringTable.Lb(), Resources.StringTable.K());
        else picker.SelectedIndex = Math.Max(0, Array.FindIndex(paths, path => Path.GetFileName(path) == Resources.StringTable.abR()));
        StackPanel content = Ui.Col(12, picker, text);
        content.Tag = 760d;
        Overlay.Current.Show(Resources.StringTable.LC(),
            content,
            (Resources.StringTable.Bd(), Resources.StringTable.BE(), Resources.StringTable.O()));
    }
}
