using System.Text.Json.Nodes;
using Avalonia.Controls;

namespace MidnightLauncher;

/// <summary>The owner console's missing pieces: the page switcher, the action runner and the state the closures share.</summary>
public sealed partial class ControlWindow : Window
{
    /// <summary>The window a page's actions reload.</summary>
    private sealed class OwnerState
    {
        public ControlWindow OwnerWindow;
    }

    /// <summary>The owner record a list reads its arrays from.</summary>
    private struct NodeHolder
    {
        public JsonNode? Node;
    }

    private sealed partial class ItemRowState
    {
        public string TargetKey;
        public string Label;
        public OwnerState Scope;
    }
}
