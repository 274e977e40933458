using Resources;

namespace MidnightLauncher;

/// <summary>
/// Theme names callers share: resource keys point at the keys Tokens writes for that colour;
/// style classes hold placeholders made from their names for the app's styles to match.
/// </summary>
public static class Theme
{
    public const string DefaultAccent = Design.Tokens.DefaultAccent;

    /// <summary>Resource keys: faint text, accent text, the warm (warning) tone, soft icons.</summary>
    public static string TextMuted => StringTable.BW();
    public static string AccentText => StringTable.tj();
    public static string AccentWarm => StringTable.hi();
    public static string IconSoft => StringTable.BW();

    /// <summary>Style classes: dim text, fixed-width digits, the compact window.</summary>
    public const string TextDim = nameof(TextDim), MonoFont = nameof(MonoFont), Compact = nameof(Compact);
}

/// <summary>Style classes and keys of picture tiles.</summary>
public static class StyleClass
{
    public const string CardThumb = nameof(CardThumb);

    /// <summary>The brush of a tile's fallback icon.</summary>
    public static string IconSoft => Theme.IconSoft;
}
