using System;
using Avalonia.Media.Fonts;

namespace MidnightLauncher.Ui;

/// <summary>
/// The bundled colour emoji fonts, registered under the Source key so text can fall back to them.
/// The font files are not part of this source tree; without them the collection is empty and text
/// falls back to the system's fonts.
/// </summary>
public sealed class EmojiFonts : EmbeddedFontCollection
{
    public const string Source = "fonts:Emoji";

    public EmojiFonts() : base(new Uri(Source), new Uri("avares://MidnightLauncher/Assets/Fonts/Emoji")) { }
}
