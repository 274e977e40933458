namespace MidnightLauncher.Design;

/// <summary>Resource keys and style classes of the instance cards' parts (InstanceParts); each is its name.</summary>
public static class Dressing
{
    public const string Accent = nameof(Accent), Link = nameof(Link), PanelSoft = nameof(PanelSoft), RimEmphasis = nameof(RimEmphasis),
        RimMid = nameof(RimMid), RimSubtle = nameof(RimSubtle), TextDim = nameof(TextDim), TextOnPic = nameof(TextOnPic);
}

/// <summary>Style classes of the home page's recent-instance cards; each is its name.</summary>
public static class Cls
{
    public const string Accent = nameof(Accent), Dim = nameof(Dim), Green = nameof(Green), Secondary = nameof(Secondary);
}
