/*
 * Asks the user once about a lyrics offer through an overlay dialog, then stores the answer and
 * republishes the game offers. ShowIfWaitingAsync does nothing unless the stored answer is still
 * Waiting and the overlay is free. OfferContent builds the dialog body.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Midnight.Launcher;
using Resources;
using Midnight.Launcher.Midnight;
using MidnightLauncher.Pages;
using MidnightLauncher.Ui;
using static MidnightLauncher.Ui.Ui;

namespace MidnightLauncher;

public static class LyricsOfferSheet
{
    /// <summary>Whether the app runs as a classic desktop application.</summary>
    public static Func<bool> ByItself { get; set; } = static () =>
        Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;

    /// <summary>Asks once, while no answer has been given and no other dialog is open.</summary>
    public static async Task ShowIfWaitingAsync()
    {
        if (App.State.Core.Settings.LyricsOffer != OfferAnswer.Waiting ||
            Overlay.Current is null || Overlay.Current.HasDialog)
            return;

        var answer = await Overlay.Current.Show(StringTable.zH(), OfferContent(),
            (StringTable.zh(), StringTable.zI(), StringTable.O()),
            (StringTable.zi(), StringTable.ES(), StringTable.bF()));

        // Any result other than the two button labels, such as a dismissed dialog, leaves the
        // setting at Waiting. The question is then asked again on a later call.
        if (answer != StringTable.ES() && answer != StringTable.zI())
            return;

        var core = App.State.Core;
        core.Settings.LyricsOffer = answer == StringTable.ES() ? OfferAnswer.Yes : OfferAnswer.No;
        core.SaveSettings();

        // Publishing runs after saving, with the full instance list, so offers reflect the new
        // answer.
        GameOffers.Publish(core.Settings, core.Instances.List());
    }

    private static Control OfferContent()
    {
        var hint = Text(StringTable.Ej(), StringTable.K(), StringTable.F());
        hint.HorizontalAlignment = HorizontalAlignment.Center;

        // The layout is a 12-spaced column holding a card, whose two-colour title sits over a
        // centred hint, followed by a paragraph.
        return Col(12,
            Card(Col(6,
                new TextBlock
                {
                    FontSize = 17,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Inlines = new()
                    {
                        new Avalonia.Controls.Documents.Run(StringTable.EI()) { Foreground = InstanceParts.Res(StringTable.h()) },
                        new Avalonia.Controls.Documents.Run(StringTable.Ei()) { Foreground = InstanceParts.Res(StringTable.EJ()) }
                    }
                },
                hint), 18, StringTable.BG()),
            Paragraph(StringTable.EK(), StringTable.K()));
    }
}
