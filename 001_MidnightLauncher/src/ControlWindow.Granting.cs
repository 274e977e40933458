/*
 * Holds the per-operation state behind the control window's account actions: claiming cosmetics,
 * loading a profile, setting a plan name, toggling selected cosmetics, filtering cosmetic pickers,
 * and giving or removing crystals. Each class keeps the controls and values its handlers need as
 * fields, so those fields must be set before a method is used as a callback. Requests go through
 * the shared Client, with paths built from StringTable pieces around an escaped username, item id
 * or typed name. User actions run through the window's RunActionAsync, whose boolean result
 * decides whether success is reported or a change is undone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Midnight.Launcher.Services;
using Resources;
namespace MidnightLauncher;

public sealed partial class ControlWindow : Window
{
	private sealed partial class CosmeticClaimBatch
	{
		internal async Task RunClaimAsync()
		{
			// Posts the id of each cosmetic in Cosmetics for Parent.Username; a response that is
			// not a JSON object leaves Payload null.
			Payload = await Client.OwnerPostAsync(StringTable.vO() + Uri.EscapeDataString(Parent.Username) + StringTable.ang(), new IdsBody<string[]>(Cosmetics.Select(c => c.Id).ToArray())) as JsonObject;
		}
	}

	private sealed class ItemClaimContext
	{
		public JsonObject Profile;
		public ControlWindowActions Account;

		internal async Task LoadProfileAsync()
		{
			// Posts an empty body for the account, and Profile stays null unless the reply is a
			// JSON object.
			Profile = await Client.OwnerPostAsync(StringTable.vO() + Uri.EscapeDataString(Account.Username) + StringTable.anH(), new EmptyBody()) as JsonObject;
		}
	}

	private sealed class PlanSelectionContext
	{
		public string Name;
		public ControlWindowActions Account;

		internal Task PutNameAsync()
		{
			// Returns the send task unawaited, so the caller that awaits it also observes any
			// failure.
			return Client.OwnerSendAsync(HttpMethod.Put, StringTable.vO() + Uri.EscapeDataString(Account.Username) + StringTable.vR(), new ValueBody<string>(Name));
		}
	}

	private sealed class PutSelectionRequest
	{
		/// <summary>
		/// Shared by every toggle request that points at this owner, so its contents when
		/// PutSelectionAsync runs decide what is sent.
		/// </summary>
		public HashSet<string> Selected;
		public ControlWindow Window;
		public string ItemId;
		public string BasePath;
		public Func<Task> ApplyCallback;

		internal Task PutSelectionAsync()
		{
			// Sends the whole current set as an array, not just the item that changed.
			return Client.OwnerSendAsync(HttpMethod.Put, StringTable.vO() + Uri.EscapeDataString(ItemId) + StringTable.vr(), new ListBody<string[]>(Selected.ToArray()));
		}
	}

	private sealed class CosmeticToggleRequest
	{
		public string CosmeticId;
		public string Scope;
		/// <summary>
		/// True only while the switch is being reset after a failed request, so a call made during
		/// that reset returns at once instead of sending again.
		/// </summary>
		public bool IsReverting;
		public Ui.Switch ToggleSwitch;
		public PutSelectionRequest Owner;

		internal async void SetCosmeticAsync(bool enabled)
		{
			if (IsReverting)
				return;
			if (enabled)
				Owner.Selected.Add(CosmeticId);
			else
				Owner.Selected.Remove(CosmeticId);
			// The delegate is created on first use and cached; the status text passed along
			// depends on whether the cosmetic is being turned on or off.
			var applied = await Owner.Window.RunActionAsync(Owner.ApplyCallback ??= Owner.PutSelectionAsync,
				enabled
					? string.Concat(Owner.BasePath, StringTable.ani(), Scope, StringTable.anJ())
					: string.Concat(Owner.BasePath, StringTable.anh(), Scope, StringTable.anI()));
			// Undoes the optimistic change. For example, enabling id X adds X, the put fails, X is
			// removed and the switch goes back to unchecked.
			if (!applied)
			{
				if (enabled)
					Owner.Selected.Remove(CosmeticId);
				else
					Owner.Selected.Add(CosmeticId);
				IsReverting = true;
				ToggleSwitch.IsChecked = !enabled;
				IsReverting = false;
			}
		}
	}

	private sealed class ComboState
	{
		public TextBox SearchBox;
		public ComboBox CosmeticCombo;
		public List<ComboBoxItem> AllItems;
		public ComboBoxItem DefaultItem;
		public ComboBoxItem NoneItem;
		public string CurrentCosmeticId;
		public Action FocusAction;

		internal void RefreshItems()
		{
			var search = SearchBox.Text?.Trim() ?? StringTable.O();
			var selected = CosmeticCombo.SelectedItem as ComboBoxItem;
			// An empty search keeps the full list; otherwise entries whose text contains the
			// search, ignoring case, are kept in their original order.
			var matches = search.Length == 0
				? AllItems
				: AllItems.Where(item => ((string)item.Content!).Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
			// The selection is cleared before the items are removed, and DefaultItem is always
			// re-added at index 0.
			CosmeticCombo.SelectedIndex = -1;
			CosmeticCombo.Items.Clear();
			CosmeticCombo.Items.Add(DefaultItem);
			// With no matches, a previous non-default selection stays listed and selected,
			// followed by NoneItem.
			if (matches.Count == 0)
			{
				if (selected != null && selected != DefaultItem)
					CosmeticCombo.Items.Add(selected);
				CosmeticCombo.Items.Add(NoneItem);
				CosmeticCombo.SelectedItem = selected ?? DefaultItem;
				return;
			}
			foreach (var item in matches)
				CosmeticCombo.Items.Add(item);
			// Indexes shift by one because of DefaultItem: if the selection is matches[2], the
			// index is 3; if the selection is filtered out under a non-empty search, the index is
			// 1 (first match); with no search and no selection, the index is 0.
			var index = selected == null ? -1 : matches.IndexOf(selected);
			CosmeticCombo.SelectedIndex = index >= 0 ? index + 1 : search.Length > 0 ? 1 : 0;
		}

		internal void OnAttachedToVisualTree(object sender, VisualTreeAttachmentEventArgs e)
		{
			// Posting defers the focus call until the dispatcher runs it after attachment, rather
			// than during the attach event.
			Dispatcher.UIThread.Post(FocusAction ??= FocusSearch);
		}

		internal void FocusSearch()
		{
			SearchBox.Focus();
		}

		internal void OnSearchTextChanged(object sender, TextChangedEventArgs e)
		{
			RefreshItems();
		}

		internal void OnComboKeyDown(object sender, KeyEventArgs e)
		{
			// Enter opens the list only when something besides DefaultItem is present, and is
			// marked handled so nothing else acts on it.
			if (e.Key == Key.Enter && CosmeticCombo.Items.Count > 1)
			{
				e.Handled = true;
				CosmeticCombo.IsDropDownOpen = true;
			}
		}

		internal bool MatchesCosmeticId(ComboBoxItem item)
		{
			// Relies on every item's Tag holding a Cosmetic; any other tag makes the cast throw.
			return ((Cosmetic)item.Tag!).Id == CurrentCosmeticId;
		}
	}

	private sealed class CosmeticListPanel
	{
		public List<(CheckBox, Cosmetic, string)> Entries;
		public TextBlock CountLabel;
		public TextBox SearchBox;
		public TextBlock EmptyLabel;
		public EventHandler<RoutedEventArgs> FilterChangedHandler;

		internal void UpdateCountLabel()
		{
			// Entries hidden by the filter still count, and a null IsChecked counts as unchecked.
			var count = Entries.Count(entry => entry.Item1.IsChecked == true);
			CountLabel.Text = count == 0
				? StringTable.vs()
				: Ui.Ui.Plural(count, StringTable.Ck(), StringTable.CL()) + StringTable.vS();
		}

		internal void OnFilterChanged(object sender, RoutedEventArgs e)
		{
			UpdateCountLabel();
		}

		internal void ApplyFilter()
		{
			var search = SearchBox.Text?.Trim() ?? StringTable.O();
			var visible = 0;
			foreach (var (box, _, label) in Entries)
			{
				// Hiding a box keeps its checked state, so hidden entries stay in the count and in
				// GetSelectedCosmetics.
				box.IsVisible = search.Length == 0 || label.Contains(search, StringComparison.OrdinalIgnoreCase);
				if (box.IsVisible)
					visible++;
			}
			// Also shown when Entries itself is empty.
			EmptyLabel.IsVisible = visible == 0;
		}

		internal void OnSearchChanged(object sender, TextChangedEventArgs e)
		{
			ApplyFilter();
		}

		internal void OnClearClicked(object sender, RoutedEventArgs e)
		{
			foreach (var entry in Entries)
				entry.Item1.IsChecked = false;
		}

		internal List<Cosmetic> GetSelectedCosmetics()
		{
			return Entries.Where(entry => entry.Item1.IsChecked == true).Select(entry => entry.Item2).ToList();
		}
	}

	private sealed class CrystalGiftPanel
	{
		public TextBox RecipientBox;
		public ControlWindow Window;
		public TextBox AmountBox;
		public TextBox NoteBox;
		public TextBox TargetBox;
		public Func<List<Cosmetic>> CosmeticsProvider;

		/// <summary>
		/// Amount must parse as positive, so the sign comes only from direction: amount 5 with
		/// direction -1 sends -5.
		/// </summary>
		internal async Task GiveCrystalsAsync(int direction)
		{
			var recipient = RecipientBox.Text?.Trim() ?? StringTable.O();
			if (recipient.Length == 0)
			{
				Window.ShowStatus(StringTable.anj(), true);
				return;
			}
			if (!int.TryParse(AmountBox.Text?.Trim(), out var amount) || amount <= 0)
			{
				Window.ShowStatus(StringTable.anG(), true);
				return;
			}
			CrystalsGiven? result = null;
			if (await Window.RunActionAsync(async () =>
			{
				// A blank note is sent as null rather than as whitespace.
				result = await Client.StudioGiveCrystalsAsync(recipient, amount * direction, string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim(), CancellationToken.None);
			}, null))
			{
				// Any direction of zero or below picks the removal message; result is assumed set
				// because the action succeeded.
				var message = direction <= 0
					? StringTable.cE() + amount.ToString(StringTable.BP()) + StringTable.ce() + result!.Name + StringTable.anK() + result.Balance.ToString(StringTable.BP()) + StringTable.qw()
					: StringTable.CK() + amount.ToString(StringTable.BP()) + StringTable.cd() + result!.Name + StringTable.anK() + result.Balance.ToString(StringTable.BP()) + StringTable.qw();
				Window.ShowStatus(message, false);
				// Only the amount is cleared after success, so recipient and note stay for repeat
				// gifts.
				AmountBox.Text = StringTable.O();
			}
		}

		internal Task GiveCrystalsAsync()
		{
			return GiveCrystalsAsync(1);
		}

		internal Task RemoveCrystalsAsync()
		{
			return GiveCrystalsAsync(-1);
		}

		internal async Task SubmitCosmeticAsync()
		{
			var name = TargetBox.Text?.Trim() ?? StringTable.O();
			if (name.Length == 0)
			{
				Window.ShowStatus(StringTable.anj(), true);
				return;
			}
			// The provider is read at submit time, so the current checkbox selection is used.
			var cosmetics = CosmeticsProvider();
			if (cosmetics.Count == 0)
			{
				Window.ShowStatus(StringTable.@and(), true);
				return;
			}
			JsonObject? response = null;
			if (await Window.RunActionAsync(async () =>
			{
				// Uses the same endpoint and body as RunClaimAsync, but for the typed name.
				response = await Client.OwnerPostAsync(StringTable.vO() + Uri.EscapeDataString(name) + StringTable.ang(), new IdsBody<string[]>(cosmetics.Select(c => c.Id).ToArray())) as JsonObject;
			}, null))
			{
				Window.ShowStatus(DescribeReward(cosmetics, response!, name), false);
			}
		}
	}
}
