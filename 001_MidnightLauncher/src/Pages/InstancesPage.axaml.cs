/*
 * Static helpers for the instances page build a version card, a file-size label, an icon button
 * that opens a path, and classify file names by comparing them with string-table entries. The
 * version card stacks a text column over a background layer, and its artwork is applied once at
 * creation and again on every resize. The card's border colour follows the theme resource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AccountSwitching;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Midnight.Bedrock;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Minecraft;
using MidnightLauncher.Design;
using MidnightLauncher.Ui;
using Resources;
using static MidnightLauncher.Ui.Ui;

namespace MidnightLauncher.Pages;

public sealed partial class InstancesPage : Page, IArgumentPage
{
	// ---------------------------------------------------------------- card actions

	internal static Control BuildVersionCard(GameVersionEntry v, string caption)
	{
		var info = Col(4, [
			Text(caption, [StringTable.Cn(), StringTable.gN()]),
			new TextBlock { Text = StringTable.Rl() + v.Id, FontSize = 26, FontWeight = FontWeight.Bold },
			Text(StringTable.aiw() + v.ReleaseTime.ToLocalTime().ToString(StringTable.aiX()), [StringTable.K(), StringTable.F()]),
		]);
		// Bottom alignment keeps the caption, version id and release date along the lower edge of
		// the 195-high tile, drawn over the background layer.
		info.VerticalAlignment = VerticalAlignment.Bottom;
		info.Margin = new Avalonia.Thickness(18, 0, 18, 16);

		var tile = new Border
		{
			Height = 195,
			CornerRadius = Tokens.Radius(14),
			ClipToBounds = true,
			Child = new Panel
			{
				Children =
				{
					new Border { Background = new SolidColorBrush(Color.Parse(StringTable.aix()), 1) },
					info,
				},
			},
		};
		// Every size change re-applies the artwork with the new width, and the next call applies
		// it right away, so the tile has artwork before its first layout.
		tile.SizeChanged += (_, e) => VersionArtwork.Apply(tile, v.Id, e.NewSize.Width);
		VersionArtwork.Apply(tile, v.Id);
		var card = new Border
		{
			Child = tile,
			CornerRadius = Tokens.Radius(14),
			BorderThickness = new Avalonia.Thickness(1),
			HorizontalAlignment = HorizontalAlignment.Stretch,
			ClipToBounds = true,
		};
		// Binding to the resource observable keeps the border brush in step with later changes to
		// that resource, where a one-time lookup would not.
		card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("NeutralStrokeStrongBrush"));
		return card;
	}

	internal static void RemoveFromParent(Control c)
	{
		// Only a Panel parent is handled, so a control with no parent or any other parent is left
		// as it is.
		if (c.Parent is Panel p) p.Children.Remove(c);
	}

	internal static string JoinPath(string note, string k) => note + " · " + k;

	/// <summary>
	/// The label shows the summed bytes of all entries, so an empty sequence shows the size of 0.
	/// </summary>
	internal static Control BuildFileSizeText(IEnumerable<(string Path, long Bytes)> entries)
		=> ActionExtensions.Apply(Text(Size(entries.Sum(e => e.Bytes)), [StringTable.K(), StringTable.F()]), t => t.HorizontalAlignment = HorizontalAlignment.Right);

	internal static bool IsIgnoredFile((string Path, long Bytes) e)
	{
		var name = Path.GetFileName(e.Path);
		return name == StringTable.aiY() || name == StringTable.gb();
	}

	internal static Control BuildActionButton(string label, string path)
	{
		var button = Btn(label, "/Assets/Icons/ico-ext.svg", () => Files.Open(path), [StringTable.F(), StringTable.uq()]);
		button.Padding = new Avalonia.Thickness(0);
		button.MinWidth = 0;
		return button;
	}

	internal static string GetFileCategory(string fileName)
	{
		// The name is lowercased before comparing, the first matching group wins, and a name that
		// matches none of them falls through to the last category.
		var name = fileName.ToLowerInvariant();
		if (name == StringTable.aiY())
			return StringTable.nK();
		if (name == StringTable.gb())
			return StringTable.gF();
		if (name == StringTable.Qi())
			return StringTable.EF();
		if (name == StringTable.aJB() || name == StringTable.aiy() || name == StringTable.NZ())
			return StringTable.Od();
		if (name == StringTable.aJb() || name == StringTable.aJC() || name == StringTable.aJc() || name == StringTable.aiZ()
			|| name == StringTable.aiz() || name == StringTable.aJA() || name == StringTable.aJa())
			return StringTable.eP();
		return StringTable.OQ();
	}
}
