/*
 * Shows a details sheet for one installed content item and holds three smaller helpers: one sets a
 * Java version label, one opens a background picker, and one adds content files chosen in a file
 * picker. LoadDetailsAsync opens the sheet at once with a loading placeholder. It then gathers
 * facts either from Modrinth lookups or from the item's stored info. Once motion has settled, it
 * replaces the header, body and footer in place. A shared context object carries the fact entries,
 * the path used by the open action and the sheet's callback.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MidnightLauncher.Ui;
using Midnight.Bedrock;
using Midnight.Launcher;
using Midnight.Launcher.Content;
using Resources;

namespace MidnightLauncher.Pages;

public sealed partial class InstanceView : UserControl
{
    /// <summary>
    /// Runs in phases: identify the item if needed, show the sheet, collect data, then render. The
    /// sheet task is awaited only at the end, so the lookups run while the sheet is visible.
    /// </summary>
    async Task LoadDetailsAsync(ContentManager manager, InstalledContent content)
    {
        var context = new ContentActionContext2();
        context.Content = content;
        // Identification is attempted only when no project id is known. A LauncherException is
        // ignored so the sheet still opens with whatever info exists.
        if (context.Content.Info?.ProjectId == null)
        {
            try
            {
                await manager.IdentifyAsync(context.Content.Type, CancellationToken.None);
                // Re-reads the list after identification and takes the first entry that
                // MatchesContent accepts. If nothing matches, the previous Info is kept.
                context.Content.Info = manager.List(context.Content.Type).FirstOrDefault(context.MatchesContent)?.Info ?? context.Content.Info;
            }
            catch (LauncherException)
            {
            }
        }

        var body = Ui.Ui.Col(16, Array.Empty<Control>());
        // This placeholder stays until body.Children is cleared after the lookups.
        body.Children.Add(Ui.Ui.Margin<Control>(Ui.Ui.Loading(StringTable.ajE()), 0, 30));
        // The header sits in a ContentControl so it can be rebuilt later with the refreshed icon
        // and subtitle.
        var header = new ContentControl { Content = DialogParts.Header(WebImages.Box(context.Content.Info?.IconUrl, 56, 12, StringTable.BF()), context.Content.Title, context.Content.Info?.VersionNumber, null) };
        context.Callback = null;
        var footer = new ContentControl();
        var sheet = Overlay.Current.Sheet(header, body, footer, 600, context.SetCallback);

        context.Entries = new List<(string, Control)>();
        context.AddEntry(StringTable.aje(), context.Content.FileName);
        context.AddEntry(StringTable.po(), Ui.Ui.Size(context.Content.Size));
        // Managed takes precedence over Enabled when choosing the status text.
        context.AddEntry(StringTable.ajF(), context.Content.Managed ? StringTable.ajG() : context.Content.Enabled ? StringTable.ne() : StringTable.ajf());

        var dependencies = new List<(string, Control)>();
        string? description = null;
        string? authors = null;
        Control? notice = null;
        context.FilePath = null;
        string? error = null;

        // With a version id, facts come from Modrinth. Without one, only the stored info is used
        // and a fixed error message is always set.
        var versionId = context.Content.Info?.VersionId;
        if (versionId != null)
        {
            try
            {
                var version = await Modrinth.GetVersionAsync(versionId, CancellationToken.None);
                var project = await Modrinth.GetProjectAsync(version.ProjectId, CancellationToken.None);
                description = project.Description;
                if (context.Content.Info != null) context.Content.Info.IconUrl = project.IconUrl;
                context.AddEntry(StringTable.nI(), $"{version.VersionNumber}{StringTable.ajg()}{Ui.Ui.Title(version.VersionType)}{StringTable.kK()}{version.Published.ToString(StringTable.Bu())}{StringTable.qw()}");
                // Only the last eight game versions are listed.
                context.AddEntry(StringTable.Qf(), string.Join(StringTable.kK(), version.GameVersions.TakeLast(8)));
                context.AddEntry(StringTable.ajH(), string.Join(StringTable.kK(), version.Loaders.Select<string, string>(Ui.Ui.Title)));
                // A notice is added when the instance's game version is not in the version's
                // supported list.
                if (!version.GameVersions.Contains(instance.GameVersion))
                    notice = DialogParts.Notice(string.Concat(StringTable.ajh(), instance.GameVersion, StringTable.ajI()), StringTable.e());

                var installed = manager.InstalledProjects();
                // Ids are non-null and distinct. For example, two dependencies on the same project
                // produce one id. The batch request is skipped when no ids remain.
                var ids = version.Dependencies.Where(dependency => dependency.ProjectId != null).Select(dependency => dependency.ProjectId!).Distinct().ToList();
                var projects = ids.Count == 0 ? new List<ModrinthProject>() : await Modrinth.GetProjectsAsync(ids, CancellationToken.None);
                // Dependencies are sorted by their Type string. Each name comes from the fetched
                // projects, or falls back to the raw project id when no project matches.
                foreach (var dependency in version.Dependencies.Where(dependency => dependency.ProjectId != null).OrderBy(dependency => dependency.Type))
                {
                    var matcher = new DependencyMatcher();
                    matcher.Dependency = dependency;
                    var name = projects.FirstOrDefault(matcher.MatchesProject)?.Title ?? matcher.Dependency.ProjectId;
                    bool has = installed.Contains(matcher.Dependency.ProjectId);
                    var kind = matcher.Dependency.Type;
                    (string text, string? tone) pill;
                    // The pill text and tone depend on the dependency kind and on whether the
                    // project is installed. Unrecognised kinds show the titled type with no tone.
                    if (kind == StringTable.aji()) pill = (has ? StringTable.ajk() : StringTable.ajK(), has ? StringTable.aQ() : StringTable.Bl());
                    else if (kind == StringTable.ajJ()) pill = (has ? StringTable.ajl() : StringTable.ajL(), has ? StringTable.Bl() : null);
                    else if (kind == StringTable.ajj()) pill = (has ? StringTable.ajm() : StringTable.ajM(), has ? StringTable.aQ() : null);
                    else pill = (Ui.Ui.Title(matcher.Dependency.Type), null);
                    dependencies.Add((name, DialogParts.Pill(pill.text, pill.tone)));
                }
                // FilePath is set only after every lookup succeeded. If an exception occurs, it
                // stays null and no open button is built. Entries added before the failure remain.
                context.FilePath = string.Concat(StringTable.aJl(), version.ProjectId);
            }
            catch (LauncherException ex)
            {
                error = string.Concat(StringTable.ajN(), ex.Message);
            }
        }
        else
        {
            description = context.Content.Info?.Description;
            var number = context.Content.Info?.VersionNumber;
            if (!string.IsNullOrEmpty(number)) context.AddEntry(StringTable.nI(), number);
            var by = context.Content.Info?.Authors;
            if (!string.IsNullOrEmpty(by))
            {
                context.AddEntry(StringTable.ajn(), by);
                authors = by;
            }
            // Because error is set here, the empty-dependencies text is never shown in this
            // branch.
            error = StringTable.ajO();
        }

        // Content is swapped only after pending motion settles.
        await Motion.SettledAsync();

        var versionNumber = context.Content.Info?.VersionNumber;
        // The subtitle is the version plus authors, the version alone, the authors alone, or null.
        // Authors are set only in the stored-info branch.
        header.Content = DialogParts.Header(
            WebImages.Box(context.Content.Info?.IconUrl, 56, 12, StringTable.BF()),
            context.Content.Title,
            !string.IsNullOrEmpty(versionNumber)
                ? string.Concat(versionNumber, authors != null ? string.Concat(StringTable.aDM(), authors) : StringTable.O())
                : authors != null ? string.Concat(StringTable.nt(), authors) : null,
            null);

        // Removes the loading placeholder before the real content is added.
        body.Children.Clear();
        if (!string.IsNullOrWhiteSpace(description))
        {
            var text = Ui.Ui.Paragraph(description, StringTable.K());
            text.FontSize = 13;
            text.LineHeight = 19;
            body.Children.Add(text);
        }
        if (notice != null) body.Children.Add(notice);
        body.Children.Add(DialogParts.Facts(context.Entries));
        body.Children.Add(DialogParts.Section(StringTable.ajo()));
        // The empty-dependencies text appears only when there is no error. Any error paragraph is
        // appended after the dependency section.
        if (dependencies.Count > 0) body.Children.Add(DialogParts.Facts(dependencies));
        else if (error == null) body.Children.Add(Ui.Ui.Text(StringTable.ajP(), StringTable.E(), StringTable.F()));
        if (error != null) body.Children.Add(Ui.Ui.Paragraph(error, StringTable.E(), StringTable.F()));

        var actions = Ui.Ui.Row(8,
            context.FilePath != null ? Ui.Ui.Btn(StringTable.ajp(), StringTable.jE(), context.OpenFile) : null,
            Ui.Ui.Btn(StringTable.ajQ(), StringTable.dH(), context.ShowInFolder));
        footer.Content = DialogParts.Footer(actions, Ui.Ui.Btn(StringTable.Bd(), null, context.NotifyCallback));
        Ui.Ui.FadeIn(body, 4, 160);
        // Keeps the method running until the sheet's task completes.
        await sheet;
    }

    /// <summary>
    /// Reads the Java version from the version JSON at Versions/&lt;game&gt;/&lt;game&gt; plus the
    /// suffix, off the UI thread. The label is left unchanged when no number is found.
    /// </summary>
    async Task SetJavaVersionAsync(TextBlock label)
    {
        var reader = new InstanceJsonReader();
        var gameVersion = instance.GameVersion;
        reader.FilePath = Path.Combine(App.State.Core.Paths.Versions, gameVersion, gameVersion + StringTable.Sq());
        int? java = await Task.Run<int?>(reader.ReadVersionNumber);
        if (java.HasValue) label.Text = $"{java.GetValueOrDefault()}{StringTable.ajq()}";
    }

    async Task PickBackgroundAsync()
    {
        // Swaps MenuButton classes while the picker is open. The finally block restores them even
        // if the picker throws.
        MenuButton.Classes.Remove(StringTable.gN());
        MenuButton.Classes.Add(StringTable.ge());
        try
        {
            await BackgroundPicker.Open(HiddenProbe, instance.Id, Backdrop);
        }
        finally
        {
            MenuButton.Classes.Remove(StringTable.ge());
            MenuButton.Classes.Add(StringTable.gN());
        }
    }

    /// <summary>
    /// Returns early without a TopLevel.
    /// </summary>
    async Task AddContentAsync(ContentType? type)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        // Mod gets one pattern, any other type gets another, and null allows both.
        string[] patterns = type.HasValue
            ? type.GetValueOrDefault() == ContentType.Mod ? new[] { StringTable.ajR() } : new[] { StringTable.ajr() }
            : new[] { StringTable.ajR(), StringTable.ajr() };
        string label = type.HasValue ? Ui.Ui.Title(GetTabLabel(type.GetValueOrDefault(), true)) : StringTable.aJy();
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = true,
            Title = string.Concat(StringTable.ajS(), label),
            FileTypeFilter = new[] { new FilePickerFileType(label) { Patterns = patterns } }
        });
        // Paths that cannot be resolved locally are dropped before the list is filtered by type
        // and added.
        AddFiles(FilterFilesByType(type, files.Select(file => file.TryGetLocalPath()).OfType<string>().ToList()));
    }
}
