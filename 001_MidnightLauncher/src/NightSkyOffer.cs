using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Midnight.Launcher;
using Midnight.Launcher.Midnight;
using MidnightLauncher.Shell;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher;

/// <summary>
/// Offers the new look while the settings still mark it as
/// offered, and records the player's choice.
/// </summary>
public static class NightSkyOffer
{
    /// <summary>
    /// By default, reports whether the app runs with a classic
    /// desktop lifetime.
    /// </summary>
    public static Func<bool>? ByItself { get; set; } =
        () => Application.Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime;

    /// <summary>
    /// Shows the offer if it is still waiting and no other
    /// dialog is open. Picking the original keeps the classic
    /// look; going on asks for confirmation, from which the
    /// player may step back to the first prompt.
    /// </summary>
    public static async Task ShowIfWaitingAsync()
    {
        var settings = App.State.Core.Settings;

        // The offer only shows while the setting is still Offered and an overlay exists with no
        // dialog open, so it never stacks on another dialog.
        var awaitingChoice =
            settings.LookOffer == LookOffer.Waiting &&
            Overlay.Current != null && !Overlay.Current.HasDialog;

        if (!awaitingChoice)
            return;

        // Each pass shows the first prompt again, which is how stepping back from the confirmation
        // returns the player to it.
        while (true)
        {
            var choice = await Overlay.Current!.Show(
                StringTable.zx(),
                Ui.Ui.Paragraph(StringTable.zY(),
                    new[] { StringTable.K() }),
                new[]
                {
                    (StringTable.zh(), StringTable.zI(), StringTable.O()),
                    (StringTable.zy(), StringTable.zZ(), StringTable.bF())
                });

            if (choice == StringTable.zZ())
            {
                Offer(LookOffer.Kept);
                return;
            }

            // Any answer other than the two known choices, such as a dismissed dialog, ends
            // without saving, so the offer stays pending for next time.
            if (choice != StringTable.zI())
                return;

            var picked = await Overlay.Current!.Show(
                StringTable.zz(),
                Ui.Ui.Paragraph(StringTable.aAA(),
                    new[] { StringTable.K() }),
                new[]
                {
                    (StringTable.Gk(), StringTable.HG(), StringTable.O()),
                    (StringTable.aAa(), StringTable.aAB(), StringTable.bF())
                });

            if (picked == StringTable.aAB())
            {
                Offer(LookOffer.Switched);
                return;
            }

            // Only the step-back answer loops; any other unknown answer leaves the setting as
            // Offered.
            if (picked != StringTable.HG())
                return;
        }
    }

    /// <summary>
    /// Records the chosen look and switches to it at once.
    /// </summary>
    private static void Offer(LookOffer offer)
    {
        var core = App.State.Core;
        var settings = core.Settings;

        // Once this is no longer Offered, later calls return early and the player is never asked
        // again.
        settings.LookOffer = offer;
        settings.MenuStyle = offer == LookOffer.Kept
            ? MenuStyle.Classic
            : MenuStyle.NightSky;

        // Settings are saved before the style is published to the instances, so what is stored
        // matches what they are sent.
        core.SaveSettings();
        GameMenuStyle.Publish(settings, core.Instances.List());

        Appearance.Apply(settings);
    }
}
