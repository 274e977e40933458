using Avalonia.Controls;

namespace MidnightLauncher.Ui;

/// <summary>The app's on/off switch: a ToggleSwitch drawn by the theme's ToggleSwitch style.</summary>
public class Switch : ToggleSwitch
{
    protected override System.Type StyleKeyOverride => typeof(ToggleSwitch);
}
