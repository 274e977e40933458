using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Midnight.Bedrock;
using MidnightLauncher.Pages;
using Resources;
using L = MidnightLauncher.Pages.InstancesText;

namespace MidnightLauncher.Shell;

/// <summary>
/// The HUD over Bedrock that the --hud process draws (<see cref="HudProcess.Overlay"/>): a small panel kept on top with the
/// HUD's key (while the HUD is on, or edited) and the mods that are on, with their keys. Over the game it shows until the game closes; in edit mode it is a
/// plain window that shows until it is closed.
/// </summary>
public static class HudWindow
{
    private static bool started;

    public static int Show(bool edit, CancellationToken ended)
    {
        // One process may show the HUD for several runs of the game (Keep running); Avalonia is set up once.
        if (!started) AccountSwitching.Program.BuildAvaloniaApp().SetupWithoutStarting();
        started = true;
        var rows = new StackPanel { Spacing = 4, Margin = new Thickness(12, 8) };
        void Row(string name, int key, string extra = "") =>
            rows.Children.Add(new TextBlock { Text = name + StringTable.Separator() + InstancesPage.KeyLabel(key) + extra, Foreground = Brushes.White });
        if (edit || BedrockPlay.Hud) Row(L.Ax, BedrockPlay.HudKey);
        var mods = BedrockPlay.Mods.Load();
        if (BedrockPlay.ModsOn && BedrockMods.Available)
        {
            if (mods.Zoom) Row(L.Zoom, mods.ZoomKey, StringTable.Separator() + BedrockMods.FormatLevel(mods.ZoomLevel));
            if (mods.Fullbright) Row(L.Fullbright, mods.FullbrightKey);
            if (mods.Hitboxes) Row(L.Hitboxes, mods.HitboxesKey);
        }
        var window = new Window
        {
            Title = edit ? L.EditHud : L.Ax, Content = rows, SizeToContent = SizeToContent.WidthAndHeight, Topmost = true,
            Background = new SolidColorBrush(Color.FromArgb(0xB0, 0, 0, 0)), Position = new PixelPoint(16, 16),
            SystemDecorations = edit ? SystemDecorations.Full : SystemDecorations.None, ShowActivated = edit,
        };
        using var closed = new CancellationTokenSource();
        window.Closed += (_, _) => closed.Cancel();
        using var follow = ended.Register(() => Dispatcher.UIThread.Post(window.Close));
        window.Show();
        Dispatcher.UIThread.MainLoop(closed.Token);
        return 0;
    }
}
