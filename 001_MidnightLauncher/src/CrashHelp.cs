/*
 * Turns a crash diagnosis into recovery actions the user can pick, and carries them out. Actions
 * builds rows in a fixed order: install fix, roll back, disable, a page navigation, repair, and
 * open the crash report. Each row carries a closure over the instance that calls FixAsync, GoBack,
 * Disable or a page method. FixAsync sends crashes with several named dependencies to
 * FixDependenciesAsync, and otherwise installs the one needed item. Failures the methods catch are
 * reported as toasts or overlay messages.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Midnight.Launcher;
using Resources;
using Midnight.Launcher.Content;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Launch;
using Midnight.Launcher.Midnight;
using MidnightLauncher.Pages;
using MidnightLauncher.Ui;
using System.Net.Http;
using static MidnightLauncher.Ui.Ui;

namespace MidnightLauncher;

public static class CrashHelp
{
    /// <summary>The fixes that apply to a diagnosis, as (title, detail, button, action) rows.</summary>
    public static List<(string Title, string Detail, string Button, Action Run)> Actions(
        Instance instance, CrashCause cause, GameSession session)
    {
        // Rows are added in order of preference, so the first offered action comes first in the
        // list.
        var list = new List<(string, string, string, Action)>();

        if (cause.CanFix)
            list.Add((StringTable.dw(), StringTable.dX(), StringTable.bF(), () => FixAsync(instance, cause)));

        // A fresh manager is built here only to ask whether the blamed item has a previous
        // version; GoBack builds its own.
        var manager = new ContentManager(instance);
        var held = cause.Item;
        var canGoBack = held is not null && manager.CanGoBack(held);
        if (canGoBack)
            list.Add((StringTable.dx() + held!.Info!.Previous!.VersionNumber, StringTable.dY(), cause.CanFix ? StringTable.O() : StringTable.bF(),
                      () => GoBack(instance, held!)));

        // Disable takes the bF label only when neither a fix row nor a roll-back row exists. For
        // example, with CanFix false and canGoBack true, the label here is O.
        if (cause.CanDisable && cause.Item is { } item)
            list.Add((StringTable.EA() + item.Type switch
                      {
                          ContentType.Mod => StringTable.dy(),
                          ContentType.ResourcePack => StringTable.dZ(),
                          _ => StringTable.dz()
                      }, StringTable.bw(), cause.CanFix || canGoBack ? StringTable.O() : StringTable.bF(), () => Disable(instance, item)));

        if (cause.Kind is CrashKind.LauncherTelemetry)
            list.Add((StringTable.Ea(), StringTable.EB(), StringTable.bF(), () => MainWindow.Instance.Navigate(StringTable.ET(), instance)));

        if (cause.Kind is CrashKind.Forge or CrashKind.ServerVersion or CrashKind.StartupTimeout)
            list.Add((StringTable.Eb(), StringTable.dX(), StringTable.bF(), () => { _ = InstancesPage.RepairAsync(instance); }));

        // Only a crash report written since this session started counts. With none, no open-report
        // row is added.
        var report = CrashAnalysis.NewestCrashReportPath(instance, session.Started);
        if (report is not null)
            list.Add((StringTable.EC(), StringTable.Ec(), StringTable.O(), () => Files.Open(report)));

        return list;
    }

    /// <summary>Installs what the crash says is missing: every named dependency, or else the one item it needs.</summary>
    public static async Task FixAsync(Instance instance, CrashCause cause)
    {
        // When AllNeeds is present it takes over completely. The single Needs path below then
        // never runs.
        if (cause.AllNeeds.Count > 0)
        {
            await FixDependenciesAsync(instance, cause.AllNeeds);
            return;
        }
        else
        {
            App.State.Toast(StringTable.ze() + ModFix.Pretty(cause.Needs) + StringTable.zF() +
                            instance.Name + StringTable.du(), StringTable.ao());
        }

        try
        {
            // Uses a throwaway Progress and no cancellation, so the install runs to completion
            // unobserved. Its return value becomes the start of the success toast.
            var x = await ModFix.InstallNeededAsync(instance, cause.Needs, cause.NeedsVersion, new Progress<string>(), CancellationToken.None);
            App.State.Toast(x + StringTable.zf() + instance.Name + StringTable.Ed(), StringTable.aQ());
        }
        catch (LauncherException ex)
        {
            // Launcher errors show their own message. Other exception types are not caught and
            // reach the caller.
            Overlay.Current!.Message(StringTable.zG(), ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Overlay.Current!.Message(StringTable.zG(), StringTable.zg());
        }
    }

    /// <summary>
    /// Installs each dependency a crash log names, and switches the instance to a better
    /// loader when the crash asks for a loader requirement.
    /// </summary>
    private static async Task FixDependenciesAsync(Instance instance, IReadOnlyList<ModNeed> needs)
    {
        var core = App.State.Core;
        var fixed_ = new List<string>();
        var failed = new List<string>();

        App.State.Toast(StringTable.za() + instance.Name + StringTable.du(), StringTable.ao());

        // Loader requirements are gathered into one list, so the better-loader lookup runs once
        // rather than once per need.
        var wanted = needs.Where(c => c.IsLoader).Select(c => c.Requirement).ToList();
        if (wanted.Count > 0)
        {
            try
            {
                var better = await FabricNeeds.BetterLoaderAsync(instance, core.Versions, CancellationToken.None, alsoAsked: wanted);
                if (better is not null)
                {
                    // The new loader is saved to the instance before any mods are installed.
                    instance.Loader = better;
                    core.Instances.Save(instance);
                    fixed_.Add(StringTable.zB() + better);
                }
            }
            catch (Exception ex) when (ex is LauncherException or HttpRequestException)
            {
                failed.Add(StringTable.zb() + ex.Message);
            }
        }

        // Game and loader needs are left out. Duplicates by DepId keep only their first entry, so
        // a mod named twice in the log is installed once.
        var mods = needs.Where(c => !c.IsLoader && !c.IsGame).GroupBy(c => c.DepId).Select(c => c.First());
        foreach (var mod in mods)
        {
            // Each install has its own try, so one failure does not stop the rest.
            try
            {
                fixed_.Add(await ModFix.InstallNeededAsync(instance, mod.DepId, mod.Requirement, new Progress<string>(), CancellationToken.None));
            }
            catch (LauncherException ex)
            {
                failed.Add(ex.Message);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed.Add(mod.DepName + StringTable.zC());
            }
        }

        // Game-version needs cannot be installed here, so their log lines always count as
        // failures. For example, needs of one mod plus one game line give the dialog, not the
        // toast, even when the mod installs.
        foreach (var line in needs.Where(c => c.IsGame).Select(c => c.Line))
            failed.Add(line);

        // With no failures a toast is enough. Otherwise the dialog lists what was fixed, then
        // every failure line with its prefix.
        if (failed.Count == 0)
            App.State.Toast((fixed_.Count > 0
                ? StringTable.zc() + Ui.Ui.List(fixed_) + StringTable.TI()
                : StringTable.O()) + StringTable.zD(),
                StringTable.aQ());
        else
            Overlay.Current!.Message(StringTable.zd(), (fixed_.Count > 0
                ? StringTable.zc() + Ui.Ui.List(fixed_) + StringTable.fj() + Environment.NewLine + Environment.NewLine
                : StringTable.O()) + StringTable.zE() + Environment.NewLine
                + string.Join(Environment.NewLine, failed.Select(c => StringTable.MX() + c)));
    }

    /// <summary>Takes an item back to its previous version.</summary>
    public static void GoBack(Instance instance, InstalledContent item)
    {
        try
        {
            // Read before the rollback, so the toast names the version as it stood beforehand.
            var was = item.Info?.Previous?.VersionNumber ?? StringTable.O();
            new ContentManager(instance).GoBack(item);
            App.State.Toast(item.Title + StringTable.ED() + was + StringTable.Ed(), StringTable.aQ());
        }
        catch (LauncherException ex)
        {
            App.State.Toast(ex.Message, StringTable.Bl());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            App.State.Toast(item.Title + StringTable.EE(), StringTable.Bl());
        }
    }

    public static void Disable(Instance instance, InstalledContent item)
    {
        try
        {
            // Turns the item off with a reason string rather than removing it. Only I/O and access
            // errors are caught below.
            new ContentManager(instance).SetEnabled(item, false, StringTable.Ee());
            var what = item.Type switch
            {
                ContentType.Mod => StringTable.EF(),
                ContentType.ResourcePack => StringTable.Ef(),
                _ => StringTable.EG()
            };
            App.State.Toast(item.Title + StringTable.Eg() + what + StringTable.EH(), StringTable.aQ());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            App.State.Toast(item.Title + StringTable.Eh(), StringTable.Bl());
        }
    }
}
