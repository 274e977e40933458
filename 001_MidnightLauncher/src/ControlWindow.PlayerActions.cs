/*
 * Per-player actions for a ControlWindow panel. A ControlWindowActions instance holds one player's
 * username, display name, input controls and cached callbacks. Most handlers pass an async method,
 * often on a small context object, to Owner.RunActionAsync. When that call returns true, they post
 * a status message and usually call Owner.ReloadContentAsync to refresh the view. CosmeticFilter
 * works without requests: it shows or hides the listed controls in place and records the current
 * query in Owner.selectedEntry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Midnight.Launcher.Services;
using MidnightLauncher.Ui;
using Resources;

namespace MidnightLauncher;

public sealed partial class ControlWindow : Window
{
    /// <summary>
    /// Its fields are public and set from outside; the context classes read Username, DisplayName
    /// and NoteInput through their Parent reference, so these must be set before any handler runs.
    /// </summary>
    private sealed class ControlWindowActions
    {
        public ControlWindow Owner;
        public JsonObject Payload;
        public TextBox CountInput;
        public string Username;
        public TextBox NoteInput;
        public string DisplayName;
        /// <summary>
        /// Each entry pairs a list control with the text the cosmetic filter matches against.
        /// </summary>
        public List<(Control, string)> FilterItems;
        public Func<List<Cosmetic>> LoadCosmetics;
        public Button GiftButton;
        public ComboBox PlanCombo;
        public Button ActionButton;
        public Func<Task> DeleteAction;
        public Func<Task> RemoveAction;

        internal void ShowNotice()
        {
            Owner.SelectPage(StringTable.BL(), null);
        }

        internal async Task CopyPayloadAsync()
        {
            var clipboard = Owner.Clipboard;
            if (clipboard != null)
                await clipboard.SetTextAsync(ReadString(Payload, StringTable.aK()));
            Owner.ShowStatus(StringTable.anD(), false);
        }

        /// <summary>
        /// The sign of direction decides the request: the count typed by the user is multiplied by
        /// it. For example, " 5 " with direction -1 sends -5 and picks the take-style message
        /// because Multiplier is not positive.
        /// </summary>
        internal async Task GiveCrystalsAsync(int direction)
        {
            var gift = new CrystalGift { Parent = this, Multiplier = direction };
            // Non-numeric, zero and negative counts are rejected before any request is made; the
            // parsed value is written straight into gift.Count.
            if (!int.TryParse(CountInput.Text?.Trim(), out gift.Count) || gift.Count <= 0)
            {
                Owner.ShowStatus(StringTable.anG(), true);
                return;
            }
            gift.Result = null;
            if (!await Owner.RunActionAsync(gift.SendGiftAsync, null)) return;
            string message = gift.Multiplier <= 0
                ? $"{StringTable.cE()}{gift.Count.ToString(StringTable.BP())}{StringTable.ce()}{DisplayName}"
                : $"{StringTable.CK()}{gift.Count.ToString(StringTable.BP())}{StringTable.cd()}{DisplayName}";
            Owner.ShowStatus(message, false);
            Owner.ReloadContentAsync();
        }

        internal Task GiveOneAsync() => GiveCrystalsAsync(1);

        internal Task TakeOneAsync() => GiveCrystalsAsync(-1);

        internal async Task ClaimAllAsync()
        {
            var batch = new CosmeticClaimBatch { Parent = this };
            batch.Cosmetics = LoadCosmetics();
            // An empty cosmetic list stops here, so no claim request is sent.
            if (batch.Cosmetics.Count == 0)
            {
                Owner.ShowStatus(StringTable.@and(), true);
                return;
            }
            batch.Payload = null;
            if (!await Owner.RunActionAsync(batch.RunClaimAsync, null)) return;
            Owner.ShowStatus(DescribeReward(batch.Cosmetics, batch.Payload, DisplayName), false);
            // The view is reloaded only when the number read from the payload under this key is
            // positive.
            if (ReadLong(batch.Payload, StringTable.CI()) > 0)
                Owner.ReloadContentAsync();
        }

        internal async Task ClaimResultAsync()
        {
            var claim = new ItemClaimContext { Account = this };
            claim.Profile = null;
            if (!await Owner.RunActionAsync(claim.LoadProfileAsync, null)) return;
            // A zero count shows a no-change message. Any other count is formatted with Ui.Plural,
            // so 1 and 3 get different word forms.
            long removed = ReadLong(claim.Profile, StringTable.CI());
            Owner.ShowStatus(removed == 0
                ? DisplayName + StringTable.anE()
                : $"{StringTable.CK()}{Ui.Ui.Plural(removed, StringTable.Ck(), StringTable.CL())}{StringTable.Cl()}{DisplayName}", false);
            if (removed > 0)
                Owner.ReloadContentAsync();
        }

        internal void ShowGiftFlyout(object? sender, RoutedEventArgs e)
        {
            Owner.BuildRemindMenu(GiftButton, Username, DisplayName, null).ShowAt(GiftButton);
        }

        internal async Task ConfirmDeleteAsync()
        {
            // The delegate is created on first use and cached in DeleteAction, so later
            // confirmations reuse it.
            if (await Owner.RunActionAsync(DeleteAction ??= new Func<Task>(DeleteRecordAsync), DisplayName + StringTable.ane()))
                Owner.ReloadContentAsync();
        }

        internal Task DeleteRecordAsync() =>
            Client.OwnerSendAsync(HttpMethod.Delete, StringTable.vO() + Uri.EscapeDataString(Username) + StringTable.vP(), null, default);

        /// <summary>
        /// This is an event handler, so it is async void rather than returning a Task.
        /// </summary>
        internal async void OnPlanChanged(object? sender, SelectionChangedEventArgs e)
        {
            var selection = new PlanSelectionContext { Account = this };
            // Name is null when nothing is selected or the item has no string Tag, and a null Name
            // selects the other status message.
            selection.Name = (PlanCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            if (await Owner.RunActionAsync(selection.PutNameAsync,
                    selection.Name == null ? DisplayName + StringTable.anf() : DisplayName + StringTable.anF()))
                Owner.ReloadContentAsync();
        }

        internal void ShowActionFlyout(object? sender, RoutedEventArgs e)
        {
            Owner.BuildMuteMenu(Username, DisplayName).ShowAt(ActionButton);
        }

        internal async Task ConfirmRemoveAsync()
        {
            if (await Owner.RunActionAsync(RemoveAction ??= new Func<Task>(RemoveRecordAsync), DisplayName + StringTable.anc()))
                Owner.ReloadContentAsync();
        }

        internal Task RemoveRecordAsync() =>
            Client.OwnerSendAsync(HttpMethod.Delete, StringTable.vO() + Uri.EscapeDataString(Username) + StringTable.vo(), null, default);
    }

    private sealed class CrystalGift
    {
        public int Count;
        public int Multiplier;
        public CrystalsGiven Result;
        public ControlWindowActions Parent;

        internal async Task SendGiftAsync()
        {
            // A blank note is sent as null; otherwise the note is trimmed.
            Result = await Client.StudioGiveCrystalsAsync(
                Parent.Username,
                Count * Multiplier,
                string.IsNullOrWhiteSpace(Parent.NoteInput.Text) ? null : Parent.NoteInput.Text.Trim(),
                CancellationToken.None);
        }
    }

    /// <summary>
    /// Holds one revocable entry: RevokeCode is sent with the player's username, and Label is shown
    /// in the confirmation text.
    /// </summary>
    private sealed class RevokeContext
    {
        public string RevokeCode;
        public string Label;
        public ControlWindowActions Parent;
        public Func<Task> RevokeCallback;

        internal async Task ConfirmRevokeAsync()
        {
            if (await Parent.Owner.RunActionAsync(RevokeCallback ??= new Func<Task>(SendRevokeAsync),
                    StringTable.Xw() + Label + StringTable.XX() + Parent.DisplayName))
                Parent.Owner.ReloadContentAsync();
        }

        internal Task SendRevokeAsync() =>
            Client.StudioRevokeAsync(RevokeCode, Parent.Username, CancellationToken.None);
    }

    private sealed class CosmeticFilter
    {
        public TextBox FilterInput;
        public TextBlock EmptyNotice;
        public ControlWindowActions Parent;

        internal void ApplyFilter()
        {
            // A null text box value falls back to StringTable.O().
            string query = FilterInput.Text?.Trim() ?? StringTable.O();
            // The username and query are stored before filtering, even when the query is empty.
            Parent.Owner.selectedEntry = (Parent.Username, query);
            int visible = 0;
            foreach (var (control, text) in Parent.FilterItems)
            {
                // An empty query shows every item. Otherwise the match is a case-insensitive
                // substring test, so "hat" matches "Top HAT".
                control.IsVisible = query.Length == 0 || text.Contains(query, StringComparison.OrdinalIgnoreCase);
                if (control.IsVisible)
                    visible++;
            }
            // The empty notice also appears when FilterItems has no entries at all.
            EmptyNotice.IsVisible = visible == 0;
        }

        internal void OnFilterTextChanged(object? sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }
    }

    private sealed partial class CosmeticClaimBatch
    {
        /// <summary>
        /// ClaimAllAsync fills Cosmetics and clears Payload before the claim runs, then reads
        /// Payload afterwards.
        /// </summary>
        public List<Cosmetic> Cosmetics;
        public JsonObject Payload;
        public ControlWindowActions Parent;
    }
}
