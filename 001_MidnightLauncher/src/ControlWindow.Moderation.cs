using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Midnight.Launcher.Services;
using MidnightLauncher.Ui;
using Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace MidnightLauncher;

public sealed partial class ControlWindow : Window
{
    private sealed partial class ItemRowState
    {
        internal async Task PostOwnerAsync()
        {
            await Client.OwnerPostAsync(StringTable.aNy(), new { key = TargetKey, label = Label, enabled = false });
            // The reload is started without awaiting, so this task completes before the view
            // finishes refreshing.
            Scope.OwnerWindow.ReloadContentAsync();
        }
    }

    private sealed class ListState
    {
        public List<string> Lines;
        public string Title;
        public OwnerState Owner;

        internal void AppendArray(string key, string label, ref NodeHolder holder)
        {
            // A missing key or a non-array value is treated as empty, and null or empty items are
            // dropped, so a line is added only when at least one value remains.
            var array = holder.Node?[key] as JsonArray ?? new JsonArray();
            var values = array
                .Select(node => node?.ToString())
                .Where(value => !string.IsNullOrEmpty(value))
                .ToList();
            if (values.Count > 0)
            {
                Lines.Add(label + StringTable.Bz() + string.Join(StringTable.kK(), values));
            }
        }

        internal void ShowResult()
        {
            // With no collected lines the message shows a fixed placeholder instead of a blank
            // body.
            Owner.OwnerWindow.overlay.Message(Title, Lines.Count > 0 ? string.Join(Environment.NewLine, Lines) : StringTable.vk());
        }
    }

    private sealed class CosmeticRowState
    {
        public string Path;
        public OwnerState Owner;

        internal async Task DeleteAsync()
        {
            await Client.OwnerSendAsync(HttpMethod.Delete, StringTable.aNZ() + Path, null);
            Owner.OwnerWindow.ReloadContentAsync();
        }
    }

    private sealed class ItemActions2
    {
        public ControlWindow Owner;
        public string Id;
        public string Kind;
        public string Name;
        public Button Button;

        internal Task RunPrimaryAsync() =>
            Owner.NotifyAsync(Id, StringTable.vL(), null, StringTable.vl());

        internal Task RunSecondaryAsync() =>
            Owner.NotifyAsync(Id, StringTable.vM(), null, StringTable.vm());

        internal Task RunTertiaryAsync() =>
            Owner.NotifyAsync(Id, StringTable.ay(), null, StringTable.vN());

        internal void OnOpenFlyout(object sender, RoutedEventArgs e)
        {
            Owner.BuildMuteMenu(Kind, Name).ShowAt(Button);
        }

        internal void RefreshView()
        {
            Owner.SelectPage(StringTable.BL(), Kind);
        }
    }

    private sealed class FlyoutOpenClosure
    {
        public Button Button;
        public ItemActions2 Actions;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            Actions.Owner.BuildRemindMenu(Button, Actions.Kind, Actions.Name, Actions.Id).ShowAt(Button);
        }
    }

    private sealed class CollapsibleScope
    {
        public StackPanel Panel;
        public ItemActions2 Source;

        internal async Task ToggleAsync()
        {
            var loader = new OwnerDataLoader { Owner = this };
            // Visibility flips first; the fetch below runs only on the first expand, while the
            // panel is still empty, so later toggles only hide and show the cached rows.
            Panel.IsVisible = !Panel.IsVisible;
            if (!Panel.IsVisible || Panel.Children.Count > 0)
            {
                return;
            }

            loader.Document = null;
            // When the load fails the panel stays empty and visible, so the next
            // expand-after-collapse tries again.
            if (!await Source.Owner.RunActionAsync(loader.LoadAsync, null))
            {
                return;
            }

            // A missing or non-array entry list yields an empty panel rather than an exception.
            var entries = loader.Document[StringTable.xq()] as JsonArray ?? new JsonArray();
            foreach (var entry in entries)
            {
                bool flagged = ReadBool(entry, StringTable.aNz());
                var row = Ui.Ui.Cols(StringTable.BH(),
                    Ui.Ui.Text(ReadString(entry, StringTable.aN()) + StringTable.di(), flagged ? StringTable.Bl() : StringTable.K(), StringTable.F()),
                    Ui.Ui.Paragraph(ReadString(entry, StringTable.bt()), flagged ? StringTable.Bl() : StringTable.O(), StringTable.F()));
                row.ColumnSpacing = 6;
                Panel.Children.Add(row);
            }
        }

        internal void OnPanelPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            // The surrounding border follows the panel's visibility so a collapsed panel leaves no
            // empty frame behind.
            if (e.Property == Visual.IsVisibleProperty && Panel.Parent is Border border)
            {
                border.IsVisible = Panel.IsVisible;
            }
        }
    }

    private sealed class OwnerDataLoader
    {
        public JsonObject Document;
        public CollapsibleScope Owner;

        internal async Task LoadAsync()
        {
            Document = await Client.OwnerGetAsync(StringTable.vn() + Uri.EscapeDataString(Owner.Source.Id) + StringTable.anA()) as JsonObject;
        }
    }

    private sealed class ActionState
    {
        public string Id;
        public string Name;
        public string Value;

        internal Task SendAsync() =>
            Client.OwnerSendAsync(HttpMethod.Post, StringTable.vn() + Uri.EscapeDataString(Id), new { name = Name, value = Value });
    }

    private sealed class MuteMenuScope
    {
        public ControlWindow Owner;
        public string Id;
        public string Label;
    }

    private sealed class MuteItemScope
    {
        public int? Index;
        public string Kind;
        public MuteMenuScope Target;
        public Func<Task> Callback;

        internal async void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            // Index null selects one fixed label suffix; otherwise the kind is appended
            // lower-cased, so the same duration text always reads the same regardless of how Kind
            // was cased.
            var label = Target.Label + StringTable.ana() + (!Index.HasValue ? StringTable.vq() : StringTable.vQ() + Kind.ToLowerInvariant());
            // The callback is created once and cached with ??=, so repeated clicks reuse the same
            // delegate; the view reloads only when the action reports success.
            if (await Target.Owner.RunActionAsync(Callback ??= PostAsync, label))
            {
                Target.Owner.ReloadContentAsync();
            }
        }

        internal Task PostAsync() =>
            Client.OwnerPostAsync(StringTable.vO() + Uri.EscapeDataString(Target.Id) + StringTable.vo(), new { minutes = Index });
    }

    private sealed class OwnerCallInfo
    {
        public ControlWindow Owner;
        public string Id;
        public string Label;
        public string Path;
    }

    private sealed class OwnerCallHandler
    {
        public int? Index;
        public string Kind;
        public OwnerCallInfo Target;
        public Func<Task> PrimaryCallback;
        public Func<Task> SecondaryCallback;

        internal async void OnSaveClick(object sender, RoutedEventArgs e)
        {
            var label = Target.Label + StringTable.anB() + (!Index.HasValue ? StringTable.vq() : StringTable.vQ() + Kind.ToLowerInvariant());
            // A failed primary post skips both the follow-up note and the reload, so the view
            // never shows a change the service refused.
            bool succeeded = await Target.Owner.RunActionAsync(PrimaryCallback ??= PostAsync, label);
            // The follow-up post runs only when a path was supplied; its own result does not stop
            // the reload that follows.
            if (succeeded && Target.Path != null)
            {
                await Target.Owner.RunActionAsync(SecondaryCallback ??= PostSecondaryAsync, null);
            }
            if (succeeded)
            {
                Target.Owner.ReloadContentAsync();
            }
        }

        internal Task PostAsync() =>
            Client.OwnerPostAsync(StringTable.vO() + Uri.EscapeDataString(Target.Id) + StringTable.vP(), new { minutes = Index });

        internal Task PostSecondaryAsync() =>
            Client.OwnerSendAsync(HttpMethod.Post, StringTable.vn() + Uri.EscapeDataString(Target.Path), new
            {
                name = StringTable.vL(),
                value = StringTable.vp() + (!Index.HasValue ? StringTable.vq() : StringTable.vQ() + Kind.ToLowerInvariant())
            });
    }

    private sealed class SearchBoxContext
    {
        public ControlWindow Owner;
        public TextBox SearchBox;
        public StackPanel Panel;

        internal async Task RefreshAsync()
        {
            // The trimmed query is stored on the window before the request, so a null box searches
            // with a fixed fallback string instead of failing.
            Owner.footerNote = SearchBox.Text?.Trim() ?? StringTable.O();
            Panel.Children.Clear();
            Panel.Children.Add(Ui.Ui.Loading(StringTable.yI()));
            try
            {
                var result = await Client.OwnerGetAsync(StringTable.anb() + Uri.EscapeDataString(Owner.footerNote));
                // The loading indicator is cleared only after the response arrives; on failure the
                // catch below replaces it with the error text.
                Panel.Children.Clear();
                // Each card is at least 280 wide and the grid never exceeds four columns.
                var grid = new ColumnGrid { MinItemWidth = 280, Spacing = 8, MaxColumns = 4 };
                foreach (var user in result[StringTable.BL()] as JsonArray ?? new JsonArray())
                {
                    grid.Children.Add(Owner.BuildEntry(user));
                }

                Control shown = grid.Children.Count != 0 ? grid : Ui.Ui.Paragraph(StringTable.anC(), StringTable.K());
                Panel.Children.Add(shown);
            }
            catch (Exception ex) when (ex is ServicesException || ex is HttpRequestException || ex is IOException || ex is TaskCanceledException)
            {
                Panel.Children.Clear();
                Panel.Children.Add(Ui.Ui.Paragraph(ex.Message, StringTable.Bl()));
            }
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking Enter handled stops it reaching other handlers; the refresh runs without
                // being awaited, so its errors are handled inside it.
                e.Handled = true;
                _ = RefreshAsync();
            }
        }
    }

    private sealed class EntryScope
    {
        public ControlWindow Owner;
        public string Target;

        internal void OnNavigateClick(object sender, RoutedEventArgs e)
        {
            Owner.SelectPage(StringTable.BL(), Target);
        }
    }
}
