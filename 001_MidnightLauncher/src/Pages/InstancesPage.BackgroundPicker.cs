/*
 * Places an anchor element on the overlay canvas beside an instance's picture card, then opens the
 * background picker against that anchor along with the card's picture. If the card, canvas, top
 * level or translated coordinates are unavailable, it opens the picker with no anchor and no
 * picture. Placement tries right of the card, then left, then below.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Midnight.Launcher;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Minecraft;
using MidnightLauncher.Ui;
using SkiaSharp;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MidnightLauncher.Pages;

public sealed partial class InstancesPage : Page, IArgumentPage
{
    private async Task OpenBackgroundPickerAsync(string id)
    {
        if (!pictureCards.TryGetValue(id, out var card) || overlayCanvas is null)
        {
            await BackgroundPicker.Open(null, id, null);
            return;
        }
        var root = TopLevel.GetTopLevel(card);
        if (root is null)
        {
            await BackgroundPicker.Open(null, id, null);
            return;
        }

        var rootPosition = card.TranslatePoint(new Point(0, 0), root);
        var backdropPosition = overlayCanvas.TranslatePoint(new Point(0, 0), root);
        if (rootPosition is null || backdropPosition is null)
        {
            await BackgroundPicker.Open(null, id, null);
            return;
        }

        var x = root.Bounds.Width;
        var swatchRight = rootPosition.Value.X + card.Bounds.Width;
        // Caps the top so a 530-high area plus a 16 margin still fits inside the root's height.
        var maxImageTop = root.Bounds.Height - 16 - 530;
        Point swatch;
        // Right side wins when the space past the card, less two 16 margins, is at least 560; with
        // width 1400 and card right edge 700, 668 qualifies and X becomes 1276.
        if (x - swatchRight - 16 - 16 >= 560)
        {
            swatch = new Point(swatchRight + 16 + 560, Math.Max(16, Math.Min(rootPosition.Value.Y, maxImageTop)) - 9);
        }
        else if (rootPosition.Value.X - 16 - 16 >= 560)
        {
            swatch = new Point(rootPosition.Value.X - 16, Math.Max(16, Math.Min(rootPosition.Value.Y, maxImageTop)) - 9);
        }
        else
        {
            swatch = new Point(swatchRight, Math.Max(16, Math.Min(rootPosition.Value.Y + card.Bounds.Height + 8, maxImageTop)) - 9);
        }

        // Subtracts the canvas origin to turn root coordinates into canvas-local ones.
        Canvas.SetLeft(anchorBorder, swatch.X - 1 - backdropPosition.Value.X);
        Canvas.SetTop(anchorBorder, swatch.Y - backdropPosition.Value.Y);
        // Applies layout now so the anchor sits at its new position before the picker opens.
        overlayCanvas.UpdateLayout();

        await BackgroundPicker.Open(anchorBorder, id, card.Picture);
    }
}
