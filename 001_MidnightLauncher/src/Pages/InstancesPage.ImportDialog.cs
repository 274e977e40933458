/*
 * Shows a modal dialog for importing game instances and runs the import the user picks. Instances
 * from an older launcher and from other launchers are found on a background thread and listed in
 * groups with checkboxes. Every dialog button closes the overlay with a result string, and the
 * code after the await branches on that string: import the checked sources, pick a folder, or pick
 * a zip archive. ImportInstanceAsync resolves a loader path for each source before importing it
 * and reports the outcome in a toast.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Midnight.Launcher;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Midnight;
using Midnight.Launcher.Minecraft;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher.Pages;

public sealed partial class InstancesPage : Page, IArgumentPage
{
    private async Task ImportExisting()
    {
        var core = App.State.Core;
        var transfer = new InstanceTransfer(core.Instances);
        var places = OtherLaunchers.Here(core.Paths.Root);
        // Both scans run on the thread pool so the UI stays responsive, and the results come back
        // together as one tuple.
        var found = await Task.Run(() => (players: InstanceTransfer.FindOldLauncherInstances(), others: OtherLaunchers.Importable(places)));
        var playerSources = found.players;
        var others = found.others;
        var groups = new List<(string Label, List<ImportSource> Sources)>();
        if (playerSources.Count > 0) {
            // The older-launcher group is added only when it found something, and it is always
            // listed first.
            groups.Add((StringTable.ait(), playerSources));
        }
        // Launchers with no instances are dropped, so every group shown has at least one row.
        groups.AddRange(others.Where(l => l.Instances.Count > 0)
            .Select(l => (l.Name, l.Instances.Select(i => i.ToImport()).ToList())));

        // Every older-launcher source starts checked and other sources start unchecked. This set
        // is shared by the checkboxes, the import button's state and the final import loop.
        var selectedSources = new HashSet<ImportSource>(playerSources);
        // Starts as a no-op and is replaced by the overlay's close callback, so clicks before the
        // overlay is shown do nothing.
        Action<string> navigate = _ => { };
        var importButton = Ui.Ui.Btn(StringTable.O(), StringTable.EQ(), delegate
        {
            navigate(StringTable.dG());
        }, StringTable.bF());

        void UpdateImportButton()
        {
            // The import button stays enabled only while at least one source is checked.
            importButton.IsEnabled = selectedSources.Count > 0;
        }

        var listCol = Ui.Ui.Col(14.0);
        foreach (var group in groups)
        {
            var col = Ui.Ui.Col(6.0);
            foreach (ImportSource source in group.Sources)
            {
                CheckBox selectBox = new CheckBox
                {
                    IsChecked = selectedSources.Contains(source),
                    VerticalAlignment = VerticalAlignment.Center
                };
                selectBox.IsCheckedChanged += delegate
                {
                    // IsChecked is a nullable bool, so an indeterminate (null) state counts as
                    // unchecked.
                    if (selectBox.IsChecked == true)
                    {
                        selectedSources.Add(source);
                    }
                    else
                    {
                        selectedSources.Remove(source);
                    }
                    UpdateImportButton();
                };
                var row = Ui.Ui.Cols(StringTable.BH(), selectBox, Ui.Ui.Col(1.0,
                    Ui.Ui.Text(source.Name),
                    Ui.Ui.Text(DescribeImportSource(source) + StringTable.CT() + GetImportStatus(source), StringTable.E(), StringTable.F())
                ));
                row.ColumnSpacing = 10.0;
                col.Children.Add(Ui.Ui.Classes(new Border
                {
                    Child = row,
                    Padding = new Thickness(10, 8)
                }, StringTable.BG()));
            }
            listCol.Children.Add(Ui.Ui.Col(6.0, Ui.Ui.Text(StringTable.arR() + group.Label, StringTable.Cn(), StringTable.E()), col));
        }
        // Computed once after all rows are built, because the pre-checked older-launcher sources
        // can make the initial selection non-empty.
        UpdateImportButton();
        // With no groups, the import button is hidden and a paragraph takes the place of the
        // scrolling list.
        importButton.IsVisible = groups.Count > 0;
        Control sourceList = (groups.Count <= 0) ? (Control)Ui.Ui.Paragraph(StringTable.arr(), StringTable.E(), StringTable.F()) : new ScrollViewer
        {
            Content = listCol,
            MaxHeight = 360.0,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        StackPanel body = Ui.Ui.Col(14.0, Ui.Ui.Col(3.0, Ui.Ui.Text(StringTable.aRN(), StringTable.dU()), 
                Ui.Ui.Paragraph(StringTable.arS(), StringTable.K(), StringTable.F())),
            sourceList,
            new SplitRow(
                Ui.Ui.Row(8.0, Ui.Ui.Btn(StringTable.ars(), StringTable.dH(), delegate
                {
                    navigate(StringTable.dH());
                }), Ui.Ui.Btn(StringTable.arT(), StringTable.Ec(), delegate
                {
                    navigate(StringTable.aRA());
                })),
                Ui.Ui.Row(8.0, Ui.Ui.Btn(StringTable.pM(), null, delegate
                {
                    // A null result matches none of the branches below, so this button simply
                    // closes the dialog.
                    navigate(null);
                }), importButton))
        {
            Gap = 8.0
        });
        body.Tag = 560.0;
        // Waits until one of the buttons calls close. The string it passes becomes the result.
        string text = await Ui.Overlay.Current.ShowCore(StringTable.O(), body, delegate(Action<string> close)
        {
            navigate = close;
        });

        try
        {
            if (text == StringTable.dG())
            {
                // Walking the groups instead of the HashSet imports the sources in on-screen
                // order. Each import is awaited before the next one starts.
                foreach (ImportSource item in groups.SelectMany(g => g.Sources).Where(selectedSources.Contains))
                {
                    await ImportInstanceAsync(transfer, item);
                }
            }
            else if (text == StringTable.dH())
            {
                await SaveTransferAsync(transfer);
            }
            else if (text == StringTable.aRA())
            {
                var files = await MainWindow.Instance.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = StringTable.art(),
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType(StringTable.aAK())
                        {
                            Patterns = new[] { StringTable.ajr() }
                        }
                    }
                });
                // Only the first file is used. A cancelled picker or a non-local item gives null,
                // and nothing happens.
                string zipPath = files.FirstOrDefault()?.TryGetLocalPath();
                if (zipPath != null)
                {
                    App.State.Toast(StringTable.arU(), StringTable.ao());
                    var instance = await Task.Run(() => transfer.ImportZipAsync(zipPath, null!, CancellationToken.None));
                    App.State.Toast(instance.Name + StringTable.aru(), StringTable.aQ());
                }
            }
        }
        catch (Exception ex) when (
            ex is IOException 
            || ex is UnauthorizedAccessException 
            || ex is InvalidDataException 
            || ex is LauncherException
        )
        {
            Ui.Overlay.Current.Message(StringTable.aRN(), (ex is LauncherException) ? ex.Message : StringTable.arV());
        }
    }

    private static async Task SaveTransferAsync(InstanceTransfer transfer)
    {
        // Cancelling the picker gives an empty list, so folder is null and the method does
        // nothing.
        var folder = (await MainWindow.Instance.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = StringTable.arv()
        })).FirstOrDefault();
        string localPath = folder?.TryGetLocalPath();
        if (localPath != null)
        {
            await ImportFromFileAsync(transfer, localPath);
        }
    }

    private static async Task ImportInstanceAsync(InstanceTransfer transfer, ImportSource source)
    {
        string loaderKind = source.Kind;
        // keepCopy is true only for one specific loader kind on a game version that ClientMod
        // supports. In that case the loader path comes from ClientMod and no version matching is
        // done.
        bool keepCopy = loaderKind == StringTable.aeB() && ClientMod.Supports(source.GameVersion);
        string sourcePath = keepCopy
            ? ClientMod.TargetFor(source.GameVersion).Loader
            : loaderKind is null
                ? null
                : await App.State.Core.Versions.MatchLoaderAsync(
                    loaderKind,
                    source.GameVersion,
                    source.LoaderVersion,
                    CancellationToken.None
                );
        App.State.Toast(StringTable.arL() + source.Name + StringTable.du(), StringTable.ao());
        var instance = await Task.Run(() => transfer.ImportAsync(source, sourcePath, keepCopy, null!, CancellationToken.None));
        string arg;
        // The plain success toast is shown when no loader was needed or one was resolved.
        // Otherwise the toast names the loader and game version for which no path was found.
        if (loaderKind is null || sourcePath is not null)
        {
            arg = instance.Name + StringTable.arW();
        } else {
            arg = instance.Name + 
                StringTable.arw() + 
                ModLoaders.Name(loaderKind) + 
                StringTable.aqV() + 
                source.GameVersion + 
                StringTable.fj();
        }
        App.State.Toast(arg, StringTable.aQ());
    }
}
