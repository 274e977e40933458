/*
 * Keeps the launcher's look in step with the player's settings. A change made by the player is
 * published to the instances, saved, then applied. Apply either runs a background timer that
 * retints the accent from a clock-phased colour cycle, or stops that timer and sets a fixed
 * accent. The paused flag is shared with SetPaused, so Apply never restarts a paused timer.
 * Changed fires at the end of every Apply.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using Midnight.Launcher;
using Midnight.Launcher.Midnight;
using MidnightLauncher.Design;
using Resources;

namespace MidnightLauncher.Shell;

public static class Appearance
{
    /// <summary>
    /// These are the stops the cycle blends between; after the last stop it wraps back to the
    /// first.
    /// </summary>
    private static readonly Color[] rainbowColors =
    [
        Color.Parse(StringTable.mK()), Color.Parse(StringTable.mk()), Color.Parse(StringTable.mL()),
        Color.Parse(StringTable.ml()), Color.Parse(StringTable.mM()), Color.Parse(StringTable.mm()),
        Color.Parse(StringTable.mN())
    ];
    const double cycleSeconds = 14;          // seconds per cycle
    static DispatcherTimer? rainbowTimer;
    static bool paused;
    public static event Action? Changed;

    /// <summary>A change the player made: published to the instances, saved, then applied.</summary>
    public static void Changed_ByPlayer(LauncherSettings s)
    {
        var core = App.State.Core;
        AppearanceSync.Publish(s, core.Instances.List());
        core.SaveSettings();
        Apply(s);
    }

    public static void Apply(LauncherSettings s)
    {
        Tokens.PixelGlass = s.PixelGlass;
        Tokens.HalloweenButtons = false;
        var app = Avalonia.Application.Current;
        if (app is not null)
        {
            Tokens.ApplyStyle(app, s.MenuStyle);
            Tokens.ApplyRoundness(app, s.Rounded, s.Roundness);
        }
        var seasonal = Winter.Themed(s);
        if (s.Rainbow && !s.ReduceMotion && !seasonal)
        {
            // The timer is created once and reused, ticking every 100 ms at background priority.
            rainbowTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background,
                (_, _) => Tick());
            // While paused, the timer stays stopped, but the Tick below still paints one colour.
            if (!paused) rainbowTimer.Start();
            Tick();                  // never wait for the timer
        }
        else
        {
            rainbowTimer?.Stop();
            // When seasonal theming is active, its accent takes the place of the player's own
            // accent.
            App.ApplyAccent(seasonal ? StringTable.mj() : s.Accent);
        }
        Changed?.Invoke();
    }

    public static void SetPaused(bool paused)
    {
        Appearance.paused = paused;
        // Before Apply has created a timer there is nothing to stop or resume.
        if (rainbowTimer is null) return;
        // Resuming re-checks the same three conditions Apply uses, so unpausing cannot start a
        // cycle that the current settings turned off.
        if (paused) rainbowTimer.Stop();
        else if (App.State.Core.Settings.Rainbow && !App.State.Core.Settings.ReduceMotion &&
            !Winter.Themed(App.State.Core.Settings)) rainbowTimer.Start();
    }

    /// <summary>One colour through the slow cycle, phased by the clock.</summary>
    public static Color RainbowNow()
    {
        // For example, 7 s into a 14 s cycle gives 7 / 14 % 1 = 0.5, and 0.5 * 7 stops = 3.5. That
        // is index 3, mixed halfway toward stop 4. A phase in [6, 7) mixes the last stop with stop
        // 0.
        var phase = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 / cycleSeconds % 1 * rainbowColors.Length;
        var index = (int)phase;
        return Tokens.Mix(rainbowColors[index % rainbowColors.Length], rainbowColors[(index + 1) % rainbowColors.Length], phase - index);
    }

    private static void Tick() { if (Avalonia.Application.Current is not null) Tokens.ApplyAccent(Avalonia.Application.Current, RainbowNow()); }
}
