/*
 * Plain data shapes for an instance's background: the saved choice, built-in pictures,
 * display-ready pictures and named files with a path and time.
 */
using System;
using System.Threading.Tasks;

namespace MidnightLauncher.Ui;

public sealed class InstanceBackgroundChoice
{
    /// <summary>The kinds of choice other than the default: a built-in picture, a screenshot, a kept file.</summary>
    public const string KindBuiltIn = nameof(KindBuiltIn), KindScreenshot = nameof(KindScreenshot), KindCustom = nameof(KindCustom);

    public string Kind { get; set; } = Resources.StringTable.gH();
    public string Id { get; set; }
    public string File { get; set; }
    /// <summary>
    /// Focus stays null until set, unlike the records below, which always carry one.
    /// </summary>
    public double? FocusX { get; set; }
    public double? FocusY { get; set; }
    public double Zoom { get; set; } = 1.0;
}

public sealed record BuiltInBackground(string Id, string Name, string Resource, double FocusX, double FocusY, bool Default);

/// <summary>
/// Bytes is a function returning a task, so picture data is produced only when called.
/// </summary>
public sealed record BackdropPicture(string Key, string Name, Func<Task<byte[]>> Bytes, double FocusX, double FocusY, double Zoom, bool Animated = false);

public sealed record BackgroundFile(string Name, string Path, DateTime Time, bool Animated = false);
