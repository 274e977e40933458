using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using MidnightLauncher.Ui;
using Midnight.Launcher;
using Midnight.Launcher.Content;
using Midnight.Launcher.Instances;
using Midnight.Launcher.Midnight;
using Resources;

namespace MidnightLauncher.Pages;

public sealed partial class InstanceView : UserControl
{
    private static readonly ContentType[] AllContentTypes = new ContentType[3] { ContentType.Mod, ContentType.ResourcePack, ContentType.Shader };
    private static readonly Dictionary<string, ContentType?> ContentTypeCache = new Dictionary<string, ContentType?>();

    private Control BuildContent()
    {
        InstanceEditState state = new InstanceEditState();
        state.Owner = this;
        state.Core = App.State.Core;
        state.EditedInstance = instance;
        // Missing per-instance values are filled from the global settings and saved once when the
        // page opens. The controls below can then read them directly.
        state.EditedInstance.MemoryMb ??= state.Core.Settings.MemoryMb;
        state.EditedInstance.Width ??= state.Core.Settings.Width;
        state.EditedInstance.Height ??= state.Core.Settings.Height;
        state.EditedInstance.Fullscreen ??= state.Core.Settings.Fullscreen;
        state.EditedInstance.AfterLaunch ??= state.Core.Settings.AfterLaunch;
        state.SaveInstance();

        // The upper bound is system memory capped at 32 GB, minus 1 GB of headroom, and never
        // below 2048. For example, 8192 gives 7168, 65536 gives 31744, and 2048 gives 2048.
        int maxMemory = (int)Math.Min(32768L, SystemMemoryMb());
        state.MaxMemoryMb = Math.Max(2048, maxMemory - 1024);
        state.MemorySlider = new Slider
        {
            Minimum = 1024.0,
            Maximum = state.MaxMemoryMb,
            Width = 200.0,
            Value = Math.Clamp(state.EditedInstance.MemoryMb ?? state.Core.Settings.MemoryMb, 1024, state.MaxMemoryMb)
        };
        state.MemoryText = new TextBox
        {
            Text = $"{(int)state.MemorySlider.Value}",
            Width = 68.0,
            MaxLength = 6,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        var el = Ui.Ui.Text(StringTable.Ra(), new string[1] { StringTable.K() });
        el.VerticalAlignment = VerticalAlignment.Center;
        state.MemoryAutoSwitch = new Switch
        {
            IsChecked = state.EditedInstance.MemoryMb != null
        };
        bool customMemory = state.EditedInstance.MemoryMb.HasValue;
        state.MemoryText.IsEnabled = customMemory;
        state.MemorySlider.IsEnabled = customMemory;
        state.IsUpdatingMemory = false;
        state.MemorySlider.PropertyChanged += state.OnSliderValueChanged;
        state.MemoryText.LostFocus += state.OnMemoryLostFocus;
        state.MemoryText.KeyDown += state.OnMemoryKeyDown;
        state.MemoryText.TextChanged += state.OnMemoryTextChanged;
        state.MemoryAutoSwitch.IsCheckedChanged += state.OnMemoryToggled;
        state.JavaPathBox = new TextBox
        {
            Text = (state.EditedInstance.JavaPath ?? StringTable.O()),
            Watermark = StringTable.RB(),
            Width = 260.0
        };
        state.JavaPathBox.LostFocus += state.OnJavaPathChanged;
        var javaButton = Ui.Ui.IconBtnAsync(StringTable.dH(), StringTable.Rb(), state.PickJavaPathAsync);
        state.WidthBox = new TextBox
        {
            Text = (state.EditedInstance.Width?.ToString() ?? StringTable.O()),
            Watermark = StringTable.gl(),
            Width = 76.0
        };
        state.HeightBox = new TextBox
        {
            Text = (state.EditedInstance.Height?.ToString() ?? StringTable.O()),
            Watermark = StringTable.gl(),
            Width = 76.0
        };
        state.WidthBox.LostFocus += state.OnApplyResolution;
        state.HeightBox.LostFocus += state.OnResolutionChanged;
        var fullscreenToggle = Ui.Ui.Toggle(state.EditedInstance.Fullscreen ?? state.Core.Settings.Fullscreen, state.SetFullscreen);
        state.JvmArgsBox = new TextBox
        {
            Text = (state.EditedInstance.JvmArguments ?? StringTable.O()),
            Watermark = StringTable.Gg(),
            Width = 300.0
        };
        state.JvmArgsBox.LostFocus += state.OnJvmArgumentsChanged;
        var flag = ClientMod.Supports(state.EditedInstance.GameVersion) && state.EditedInstance.HasFabric;
        var control = Ui.Ui.Toggle(state.EditedInstance.MidnightClient, state.SetMidnightClient);
        // The toggle stays enabled while the add-on is on, even on an unsupported setup, so the
        // user can still switch it off.
        control.IsEnabled = flag || state.EditedInstance.MidnightClient;
        string[] items = new string[3] { StringTable.RC(), StringTable.BD(), StringTable.Rc() };
        state.AfterLaunchBox = new ComboBox
        {
            ItemsSource = items,
            SelectedIndex = (int)(state.EditedInstance.AfterLaunch ?? AfterLaunch.KeepOpen),
            Width = 180.0
        };
        state.AfterLaunchBox.SelectionChanged += state.OnAfterLaunchChanged;
        var panel = Ui.Ui.Col(10.0, Ui.Ui.SettingRow(StringTable.RD(), null, state.AfterLaunchBox), Ui.Ui.Section(StringTable.gE()), Ui.Ui.SettingRow(StringTable.EL(), flag ? StringTable.Re() : (StringTable.Rd() + ClientMod.SupportedRange + StringTable.RE()), control), Ui.Ui.SettingRow(StringTable.QN(), state.EditedInstance.HasFabric ? (StringTable.Rf() + Ui.Ui.List(Midnight.Launcher.Content.Boost.Parts.Select(p => p.Name).ToList()) + StringTable.RG()) : StringTable.RF(), BuildBoostToggle()), Ui.Ui.Margin(Ui.Ui.Section(StringTable.Qs()), 0.0, 8.0, 0.0, 0.0), Ui.Ui.SettingRow(StringTable.Qs(), StringTable.Rg() + FormatMemory(SystemMemoryMb()) + StringTable.RH(), Ui.Ui.Row(10.0, state.MemorySlider, Ui.Ui.Row(6.0, state.MemoryText, el))), Ui.Ui.Margin(Ui.Ui.Section(StringTable.QT()), 0.0, 8.0, 0.0, 0.0), Ui.Ui.SettingRow(StringTable.QT(), StringTable.Rh(), Ui.Ui.Row(6.0, state.JavaPathBox, javaButton)), Ui.Ui.SettingRow(StringTable.RI(), StringTable.Ri(), state.JvmArgsBox), Ui.Ui.Margin(Ui.Ui.Section(StringTable.RJ()), 0.0, 8.0, 0.0, 0.0), Ui.Ui.SettingRow(StringTable.Rj(), StringTable.RK(), Ui.Ui.Row(6.0, state.WidthBox, Ui.Ui.Text(StringTable.f(), new string[1] { StringTable.E() }), state.HeightBox)), Ui.Ui.SettingRow(StringTable.Rk(), null, fullscreenToggle), Ui.Ui.Margin(Ui.Ui.Section(StringTable.nI()), 0.0, 8.0, 0.0, 0.0), Ui.Ui.SettingRow(StringTable.RL(), StringTable.Rl() + state.EditedInstance.VersionLabel + StringTable.RM(), Ui.Ui.BtnAsync(StringTable.Qq(), StringTable.bz(), state.ChangeVersionAsync)), Ui.Ui.Margin(Ui.Ui.Section(StringTable.OQ()), 0.0, 8.0, 0.0, 0.0), Ui.Ui.SettingRow(StringTable.QQ(), StringTable.Rm(), Ui.Ui.Btn(StringTable.QQ(), StringTable.gg(), state.ExportInstance)), Ui.Ui.SettingRow(StringTable.RN(), state.EditedInstance.GameDir, Ui.Ui.Btn(StringTable.NR(), StringTable.dH(), state.OpenGameFolder)), Ui.Ui.SettingRow(StringTable.Eb(), StringTable.Rn(), Ui.Ui.Btn(StringTable.Eb(), StringTable.dX(), state.RepairInstance)), Ui.Ui.SettingRow(StringTable.OS(), StringTable.RO(), Ui.Ui.BtnAsync(StringTable.Nu(), StringTable.Er(), state.DeleteAsync, new string[1] { StringTable.bD() })));
        ScrollViewer scrollViewer = new ScrollViewer();
        scrollViewer.Content = Ui.Ui.Margin(panel, 10.0, 0.0, 10.0, 4.0);
        scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        return scrollViewer;
    }

#if REPEAT // Left out: the boost install is ApplyInstanceAsync in InstanceView.VersionPicker; this copy leans on a prompt and parts layer that exists nowhere.
    private async Task ApplyInstanceAsync(Instance target)
    {
        // The prompts only run when the boost is on and at least one part file is missing from the
        // mods folder.
        if (target.Boost && !Midnight.Launcher.Content.Boost.Parts.All(p => File.Exists(p.FilePath(Folders.Mods))))
        {
            if (!(await Prompts.YesNo(StringTable.RP(), StringTable.RQ())))
            {
                // Declining the first prompt leaves the page without refreshing the launcher.
                BackAction();
                return;
            }

            bool ok;
            string text = Midnight.Launcher.Content.Boost.Parts.GetList(out ok);
            // If the part list cannot be fetched, the error text is shown and nothing is
            // installed.
            if (!ok)
            {
                await Prompts.Error(null, StringTable.RR() + text);
                App.State.RefreshLauncher();
                return;
            }

            if (await Prompts.YesNo(StringTable.RT(), StringTable.RU()))
            {
                await App.State.Core.Content.Install(Midnight.Launcher.Content.Boost.Parts.Select(p => p.BoostVersion).ToList());
            }
        }

        App.State.RefreshLauncher();
    }

#endif

    private static string FormatMemory(double megabytes)
    {
        // Values of 1024 MB and above are shown in GB units, for example 16384 gives 16 with the
        // GB suffix. Smaller values are shown in MB.
        if (megabytes >= 1024.0)
        {
            return (megabytes / 1024.0).ToString(StringTable.fG()) + StringTable.lU();
        }

        return megabytes.ToString(StringTable.FG()) + StringTable.lu();
    }

    public static long SystemMemoryMb()
    {
        try
        {
            // Converts bytes to MB by dividing by 1024 × 1024. If the GC info query throws, 8192
            // MB is assumed.
            return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576;
        }
        catch (Exception)
        {
            return 8192L;
        }
    }

    private void InvokeRefresh()
    {
        BackAction();
    }

    private void OnRequestSave(object? sender, RoutedEventArgs e)
    {
        LoadContentAsync();
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ApplyLayoutMetrics(e.NewSize);
    }

    private void OnInstanceUpdated(string id)
    {
        // The header is rebuilt only for this instance and only while visible. Updates for other
        // instances or for a hidden page are ignored.
        if (id == instance.Id && base.IsVisible)
        {
            BuildHeader();
        }
    }

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // The handler is added on attach and removed on detach, so a view that has left the visual
        // tree stops receiving progress updates.
        Play.ProgressChanged += OnInstanceStateChanged;
    }

    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        Play.ProgressChanged -= OnInstanceStateChanged;
    }

    private void PostToUi(string id)
    {
        ContentRefreshHandler handler = new ContentRefreshHandler();
        handler.View = this;
        handler.InstanceId = id;
        AppState.Post(handler.RefreshContent);
    }

    private static void AppendSeparatedRun(string text, ref InlineCollection inlines)
    {
        inlines.Add(new Run(StringTable.CT())
        {
            Foreground = InstanceParts.Separator
        });
        inlines.Add(new Run(text));
    }

    private bool MatchesSearch(InstalledContent content)
    {
        // Matches the title, the file name, or the authors, ignoring case. Content with no info or
        // no authors matches only through the title or file name.
        if (!content.Title.Contains(SearchText, StringComparison.OrdinalIgnoreCase) && !content.FileName.Contains(SearchText, StringComparison.OrdinalIgnoreCase))
        {
            bool? flag = content.Info?.Authors?.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
            return flag == true;
        }
        return true;
    }

    private string GetFolderName(ContentType type)
    {
        return Path.GetFileName(Manager.FolderOf(type));
    }

    private void OpenSavesFolder()
    {
        // The saves folder may not exist yet. CreateDirectory does nothing when it already does.
        Directory.CreateDirectory(instance.Saves);
        Files.Open(instance.Saves);
    }

    private void ApplyPendingTab()
    {
        BuildHeader();
        if (CurrentTab == StringTable.EV())
        {
            ShowTab(CurrentTab, true);
        }
    }

    private sealed class BoostToggle
    {
        public InstanceView Owner;
        public Switch BoostSwitch;
        public Action? BoostAction;

        internal void SetBoost(bool enabled)
        {
            // The sync callback is created once and reused for every later toggle.
            Owner.SetBoost(enabled, BoostAction ?? (BoostAction = SyncBoostState));
        }

        internal void SyncBoostState()
        {
            // Resets the switch to the instance's stored flag, so the switch reflects the outcome
            // of SetBoost.
            BoostSwitch.IsChecked = Owner.instance.Boost;
        }
    }

    private sealed partial class InstanceEditState
    {
        public LauncherCore Core;
        public Instance EditedInstance;
        public TextBox MemoryText;
        public Switch MemoryAutoSwitch;
        public bool IsUpdatingMemory;
        public Slider MemorySlider;
        public int MaxMemoryMb;
        public TextBox JavaPathBox;
        public InstanceView Owner;
        public TextBox WidthBox;
        public TextBox HeightBox;
        public TextBox JvmArgsBox;
        public ComboBox AfterLaunchBox;

        internal void SaveInstance()
        {
            Core.Instances.Save(EditedInstance);
        }

        internal void ApplyMemory(int memoryMb)
        {
            MemoryText.Text = $"{memoryMb}";
            // The text box always shows the value, but it is only written to the instance while
            // the switch is on.
            if (MemoryAutoSwitch.IsChecked == true)
            {
                EditedInstance.MemoryMb = memoryMb;
                SaveInstance();
            }
        }

        internal void OnSliderValueChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property != RangeBase.ValueProperty || IsUpdatingMemory)
            {
                return;
            }
            // Snaps the slider to 256 MB steps, then clamps to [1024, MaxMemoryMb]. For example,
            // 3000 / 256 = 11.72, which rounds to 12, giving 3072.
            int memoryMb = (int)Math.Clamp(Math.Round(MemorySlider.Value / 256.0) * 256.0, 1024.0, MaxMemoryMb);
            ApplyMemory(memoryMb);
        }

        internal void CommitMemoryText()
        {
            // Typed values are clamped but not snapped to 256, so 3000 stays 3000. Empty or
            // unparsable text falls back to the current slider value.
            int memoryMb = int.TryParse(MemoryText.Text?.Trim(), out int parsed) ? Math.Clamp(parsed, 1024, MaxMemoryMb) : (int)MemorySlider.Value;
            // The guard keeps the slider's ValueChanged handler from re-rounding a typed value.
            // Without it, a typed 3000 would be saved and then overwritten by 3072 from
            // OnSliderValueChanged. The flag must be cleared before ApplyMemory runs.
            IsUpdatingMemory = true;
            MemorySlider.Value = memoryMb;
            IsUpdatingMemory = false;
            ApplyMemory(memoryMb);
        }

        internal void OnMemoryLostFocus(object? sender, RoutedEventArgs e)
        {
            CommitMemoryText();
        }

        internal void OnMemoryKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitMemoryText();
                // Marks Enter as handled so it commits the value without being passed further up.
                e.Handled = true;
            }
        }

        internal void OnMemoryTextChanged(object? sender, TextChangedEventArgs e)
        {
            // Keeps only the digits. Setting Text here raises TextChanged again, but the second
            // pass finds nothing to strip, so it does not loop.
            string digits = new string((MemoryText.Text ?? StringTable.O()).Where(char.IsDigit).ToArray());
            if (digits != MemoryText.Text)
            {
                MemoryText.Text = digits;
            }
        }
    }
}
