/*
 * Builds the installed-content list and footer for an instance view and handles the footer's
 * buttons. RebuildList fills ButtonPanel with one row per filtered item, or with an empty-state
 * card, then calls RebuildFooter. The footer shows either selection-mode buttons or the normal
 * update, add and menu bar, depending on View.ContentLoaded. Small context classes capture what
 * each handler needs, such as the content list, the chosen type and the buttons to relabel.
 * Selection is kept as paths in View.ChangedNames, and update-check results live in
 * View.InstalledContent, where null means no check has run.
 */
namespace MidnightLauncher.Pages;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Midnight.Launcher;
using Midnight.Launcher.Content;
using global::Resources;
using MidnightLauncher.Ui;

public sealed partial class InstanceView : UserControl
{
	private sealed partial class ContentListBuilder
	{
		/// <summary>
		/// Each row gets RebuildFooter as a callback so a row can refresh the footer; the last
		/// argument is true only when no type tab is selected.
		/// </summary>
		internal void RebuildList()
		{
			ButtonPanel.Children.Clear();
			List<InstalledContent> filtered = View.FilterInstalled(Installed);
			foreach (InstalledContent content in filtered)
			{
				ButtonPanel.Children.Add(View.BuildRow(Contents, content, RebuildFooter, !SelectedType.HasValue));
			}
			// The card's text depends on whether nothing is installed at all or items were only
			// filtered out, and on whether the selected type needs a loader the instance lacks.
			if (filtered.Count == 0)
			{
				ContentTypeFilterContext filter = new ContentTypeFilterContext();
				filter.Parent = this;
				// True only for the Mod or Shader tab when the instance has no loader; in that
				// case the card gets no browse button.
				bool needsLoader = SelectedType is ContentType.Mod or ContentType.Shader && View.instance.Loader == null;
				string label = SelectedType.HasValue
					? GetTabLabel(SelectedType.GetValueOrDefault(), true)
					: View.instance.Loader == null ? StringTable.nM() : StringTable.aJF();
				// With no tab selected, browsing falls back to Mod when a loader exists and to
				// ResourcePack otherwise; the footer's add button uses the same fallback.
				filter.FilterType = SelectedType ?? (View.instance.Loader != null ? ContentType.Mod : ContentType.ResourcePack);
				string title = SelectedType.GetValueOrDefault() == ContentType.Shader
					? StringTable.Ib()
					: SelectedType.GetValueOrDefault() == ContentType.ResourcePack ? StringTable.gf() : StringTable.BF();
				// The browse button appears only when nothing is installed and no loader is
				// missing. It calls ApplyFilter, which browses FilterType.
				ButtonPanel.Children.Add(Ui.Margin<Control>(Ui.State(
					title,
					Installed.Count == 0
						? string.Concat(StringTable.aDB(), Ui.Title(label).Replace(StringTable.aJf(), StringTable.aJG()), StringTable.Gn())
						: StringTable.PZ(),
					needsLoader
						? string.Concat(StringTable.aJH(), label, StringTable.aJh())
						: Installed.Count == 0 ? string.Concat(StringTable.rK(), label, StringTable.aJg()) : null,
					Installed.Count == 0 && !needsLoader
						? Ui.Btn(string.Concat(StringTable.aJI(), Ui.Title(GetTabLabel(filter.FilterType, true))), StringTable.iU(), filter.ApplyFilter, new[] { StringTable.ge() })
						: null,
					false), 0d, 30d, 0d, 20d));
			}
			// The footer is rebuilt on every list rebuild, so its counts and enabled states follow
			// the current filter and selection.
			RebuildFooter();
		}

		internal void RebuildFooter()
		{
			ContentActionContext actions = new ContentActionContext();
			actions.Owner = this;
			// Managed entries are left out, so they cannot be selected or counted in selection
			// mode.
			actions.Contents = View.FilterInstalled(Installed).Where(content => !content.Managed).ToList();
			// ContentLoaded acts as the selection-mode flag here: EnterSelectionMode sets it and
			// ExitSelectionMode clears it.
			if (View.ContentLoaded)
			{
				SelectionContext selection = new SelectionContext();
				selection.Actions = actions;
				// Only visible unmanaged items whose path is in ChangedNames count, so selected
				// paths that are now filtered out are not included.
				selection.Selected = selection.Actions.Contents.Where(IsSelected).ToList();
				// The first label is used only when every listed item is selected and the list is
				// non-empty, which matches ApplySelection's rule. For example, with 3 of 3
				// selected, a click deselects all three.
				Button toggleAll = Ui.Btn(
					selection.Selected.Count == selection.Actions.Contents.Count && selection.Actions.Contents.Count > 0 ? StringTable.aDd() : StringTable.aDD(),
					StringTable.JF(),
					selection.ApplySelection,
					new[] { StringTable.F() });
				string countText = selection.Selected.Count != 0
					? $"{selection.Selected.Count}{StringTable.aDE()}"
					: StringTable.aDe();
				TextBlock countLabel = Ui.Text(countText, new[] { StringTable.K() });
				countLabel.VerticalAlignment = VerticalAlignment.Center;
				countLabel.Margin = new Thickness(4d, 0d, 0d, 0d);
				ActionHost.Content = countLabel;
				Button enableButton = Ui.Btn(StringTable.aDF(), StringTable.jw(), selection.SelectAll, new[] { StringTable.F() });
				Button disableButton = Ui.Btn(StringTable.aDf(), StringTable.jw(), selection.DeselectAll, new[] { StringTable.F() });
				Button updateButton = Ui.BtnAsync(StringTable.gq(), StringTable.Er(), selection.UpdateSelected, new[] { StringTable.F(), StringTable.bD() });
				// Enable needs a selected item that is disabled, disable needs one that is
				// enabled, and the async button needs any selection. These buttons call SelectAll,
				// DeselectAll and UpdateSelected.
				enableButton.IsEnabled = selection.Selected.Any(content => !content.Enabled);
				disableButton.IsEnabled = selection.Selected.Any(content => content.Enabled);
				updateButton.IsEnabled = selection.Selected.Count > 0;
				Button doneButton = Ui.Btn(StringTable.gj(), StringTable.H(), ExitSelectionMode, new[] { StringTable.F(), StringTable.ge() });
				DetailHost.Content = Ui.Row(8d, new Control[] { toggleAll, enableButton, disableButton, updateButton, doneButton });
				return;
			}
			ActionHost.Content = EmptyPanel;
			// hasUpdates is false both when no check has run (null) and when the check found
			// nothing (empty list); the label and style below tell these three states apart.
			bool hasUpdates = View.InstalledContent?.Count > 0;
			string primaryText;
			if (View.InstalledContent != null)
			{
				primaryText = View.InstalledContent.Count != 0
					? $"{StringTable.aJi()}{View.InstalledContent.Count}{StringTable.qw()}"
					: StringTable.aJJ();
			}
			else
			{
				primaryText = StringTable.aJj();
			}
			actions.PrimaryButton = Ui.Btn(
				primaryText,
				hasUpdates ? StringTable.EQ() : View.InstalledContent == null ? StringTable.bz() : StringTable.H(),
				null,
				hasUpdates ? new[] { StringTable.F(), StringTable.ge() } : new[] { StringTable.F() });
			// The handler has the event-handler signature, so it is attached through Click, and
			// the Btn callback is passed as null.
			actions.PrimaryButton.Click += actions.OnPrimaryClickAsync;
			Button selectButton = Ui.Btn(StringTable.aDG(), StringTable.Jq(), EnterSelectionMode, new[] { StringTable.F() });
			// Selection mode cannot start when no unmanaged item is visible.
			selectButton.IsEnabled = actions.Contents.Count > 0;
			actions.SelectedType = SelectedType ?? (View.instance.Loader != null ? ContentType.Mod : ContentType.ResourcePack);
			Button addButton = Ui.Btn(StringTable.aJK(), StringTable.Cv(), actions.ApplyType, new[] { StringTable.F(), StringTable.ge() });
			actions.MenuButton = Ui.IconBtn(StringTable.eA(), StringTable.aDh(), null, new[] { StringTable.F(), StringTable.ge() });
			actions.MenuButton.Click += actions.ShowContextMenu;
			DetailHost.Content = Ui.Row(8d, new Control[] { selectButton, actions.PrimaryButton, Ui.Row(4d, new Control[] { addButton, actions.MenuButton }) });
		}

		internal bool IsSelected(InstalledContent content)
		{
			return View.ChangedNames.Contains(content.Path);
		}

		/// <summary>
		/// Leaving selection mode drops the whole selection, so selection mode starts again with
		/// nothing selected.
		/// </summary>
		internal void ExitSelectionMode()
		{
			View.ContentLoaded = false;
			View.ChangedNames.Clear();
			RebuildList();
		}

		/// <summary>
		/// OnPrimaryClickAsync stores this result in View.InstalledContent.
		/// </summary>
		internal Task<List<InstalledContent>> CheckForUpdates()
		{
			return Contents.CheckUpdatesAsync(ContentTypes, CancellationToken.None);
		}

		internal void EnterSelectionMode()
		{
			View.ContentLoaded = true;
			RebuildList();
		}

		internal void ApplyTypeFilter()
		{
			View.AddContentAsync(SelectedType);
		}

		internal void ReloadView()
		{
			View.ReloadAsync();
		}

		internal void OnSearchChanged(object sender, TextChangedEventArgs e)
		{
			// Null text is replaced with StringTable.O() before the comparison, and an unchanged
			// value returns early so no rebuild happens.
			if ((SearchBox.Text ?? StringTable.O()) == View.SearchText)
			{
				return;
			}
			View.SearchText = SearchBox.Text ?? StringTable.O();
			RebuildList();
		}

		internal void OnScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			// Events with no extent yet are ignored, because the offset cannot be applied before
			// the content has been laid out.
			if (Scroller.Extent.Height <= 0d)
			{
				return;
			}
			// The handler unsubscribes itself so the saved offset is restored once. The view's
			// pending offset is cleared only if this scroller is still the view's current one.
			Scroller.ScrollChanged -= OnScrollChanged;
			Scroller.Offset = SavedOffset;
			if (View.ContentScroll == Scroller)
			{
				View.PendingScrollOffset = null;
			}
		}
	}

	private sealed class ChipScope
	{
		public string Query;

		public ContentListBuilder Parent;

		/// <summary>
		/// Switches the view's sub-tab to Query, resets the search text, forgets the update results
		/// and the selection, then shows a tab.
		/// </summary>
		internal void ClearSearch()
		{
			Parent.View.CurrentSubTab = Query;
			Parent.View.SearchText = StringTable.O();
			Parent.View.InstalledContent = null;
			Parent.View.ChangedNames.Clear();
			Parent.View.ShowTab(StringTable.QI(), true);
		}
	}

	private sealed class ContentTypeFilterContext
	{
		public ContentType FilterType;

		public ContentListBuilder Parent;

		internal void ApplyFilter()
		{
			Parent.View.BrowseContentType(FilterType);
		}
	}

	/// <summary>
	/// Holds the state for the normal footer: the visible unmanaged content, the type the add
	/// button browses, and the buttons that async handlers relabel or anchor a menu to.
	/// </summary>
	private sealed class ContentActionContext
	{
		public List<InstalledContent> Contents;

		public Button PrimaryButton;

		public ContentType SelectedType;

		public Button MenuButton;

		public ContentListBuilder Owner;

		/// <summary>
		/// Works in two stages. If an earlier check left a non-empty update list, it reviews and
		/// applies those updates; otherwise it runs the check and stores the result for the next
		/// click.
		/// </summary>
		internal async void OnPrimaryClickAsync(object sender, RoutedEventArgs e)
		{
			// Stays disabled for the whole run. It is re-enabled explicitly only on the
			// early-return path; the other paths end by showing the current tab again.
			PrimaryButton.IsEnabled = false;
			try
			{
				List<InstalledContent> installed = Owner.View.InstalledContent;
				if (installed != null && installed.Count > 0)
				{
					ReviewUpdatesContext review = new ReviewUpdatesContext();
					review.Owner = this;
					review.Installed = Owner.View.InstalledContent.ToList();
					// Refresh is suspended while the review and the updates run on background
					// threads. Every exit path clears it again.
					Owner.View.IsRefreshSuspended = true;
					SetButtonText(PrimaryButton, StringTable.ahU());
					ContentManager.UpdateReview result = await Task.Run<ContentManager.UpdateReview>(review.ReviewAsync);
					review.Pending = await ApplyUpdateReviewAsync(review.Installed, result);
					// A null pending list ends the run: staged data is discarded, the state is
					// restored and the method returns, skipping the final lines.
					if (review.Pending == null)
					{
						Owner.Contents.DiscardStaged();
						Owner.View.IsRefreshSuspended = false;
						PrimaryButton.IsEnabled = true;
						Owner.View.ShowTab(Owner.View.CurrentTab, false);
						return;
					}
					SetButtonText(PrimaryButton, $"{StringTable.aSC()}{review.Pending.Count}");
					// Progress<int> captures the current context, so ReportProgress can relabel
					// the button while the background update is running.
					review.Progress = new Progress<int>(review.ReportProgress);
					List<(InstalledContent, string)> failed = await Task.Run<List<(InstalledContent, string)>>(review.UpdateManyAsync);
					Owner.Contents.DiscardStaged();
					// For example, 7 pending with 2 failures gives 5 updated. The failure toast
					// lists each failed title together with its error text.
					int updated = review.Pending.Count - failed.Count;
					if (failed.Count == 0)
					{
						App.State.Toast(string.Concat(StringTable.aSc(), Ui.Plural(updated, StringTable.akt(), StringTable.vU()), StringTable.fj()), StringTable.aQ(), null);
					}
					else
					{
						App.State.Toast(
							$"{StringTable.aSc()}{Ui.Plural(updated, StringTable.akt(), StringTable.vU())}{StringTable.aSD()}{string.Join(StringTable.kK(), failed.Select(fail => fail.Item1.Title + StringTable.Bz() + fail.Item2))}{StringTable.fj()}",
							StringTable.Bl(),
							null);
					}
					// Clearing the results puts the button back into its unchecked state.
					Owner.View.InstalledContent = null;
				}
				else
				{
					Owner.View.InstalledContent = await Task.Run<List<InstalledContent>>(Owner.CheckForUpdates);
					if (Owner.ContentTypes.Contains(ContentType.Mod))
					{
						// For mods, a review of an empty list is requested only to read its
						// Problems. Its closing text depends on whether the check found any
						// updates.
						ContentManager.UpdateReview review = await Owner.Contents.ReviewUpdatesAsync(Array.Empty<InstalledContent>(), CancellationToken.None);
						IReadOnlyList<string> problems = review.Problems;
						if (problems.Count > 0)
						{
							Overlay.Current.Message(
								StringTable.aSd(),
								string.Concat(string.Join(StringTable.Dy(), problems), Owner.View.InstalledContent.Count > 0 ? StringTable.aSe() : StringTable.aSE()));
						}
					}
				}
			}
			catch (LauncherException ex)
			{
				// Only LauncherException is caught. After the toast, execution continues to the
				// restore steps below.
				App.State.Toast(ex.Message, StringTable.Bl(), null);
			}
			Owner.View.IsRefreshSuspended = false;
			Owner.View.ShowTab(Owner.View.CurrentTab, false);
		}

		internal void ApplyType()
		{
			Owner.View.BrowseContentType(SelectedType);
		}

		internal void ShowContextMenu(object sender, RoutedEventArgs e)
		{
			MenuFlyout menu = new MenuFlyout();
			menu.Placement = PlacementMode.BottomEdgeAlignedRight;
			InstancesPage.AddFlyoutItem(menu, StringTable.aJk(), StringTable.iU(), ReloadForType, false);
			InstancesPage.AddFlyoutItem(menu, StringTable.aDI(), StringTable.gg(), Owner.ApplyTypeFilter, false);
			// The third item is added only for Fabric instances.
			if (Owner.View.instance.HasFabric)
			{
				InstancesPage.AddFlyoutItem(menu, StringTable.Qp(), StringTable.dG(), Owner.ReloadView, false);
			}
			menu.ShowAt(MenuButton);
		}

		internal void ReloadForType()
		{
			Owner.View.BrowseContentType(SelectedType);
		}
	}

	private sealed class SelectionContext
	{
		public List<InstalledContent> Selected;

		public ContentActionContext Actions;

		internal void ApplySelection()
		{
			// This is a toggle: if fewer than all items are selected, every visible item is added;
			// otherwise all are removed. For example, 2 of 5 adds all 5 paths, and 5 of 5 removes
			// them. Paths outside the filter keep their state.
			bool select = Selected.Count < Actions.Contents.Count;
			foreach (InstalledContent content in Actions.Contents)
			{
				if (select)
				{
					Actions.Owner.View.ChangedNames.Add(content.Path);
				}
				else
				{
					Actions.Owner.View.ChangedNames.Remove(content.Path);
				}
			}
			Actions.Owner.RebuildList();
		}

		internal void SelectAll()
		{
			// Passes the selected items with true to SetContentsEnabled and backs the enable
			// button. DeselectAll passes false and backs the disable button.
			Actions.Owner.View.SetContentsEnabled(Actions.Owner.Contents, Selected, true);
		}

		internal void DeselectAll()
		{
			Actions.Owner.View.SetContentsEnabled(Actions.Owner.Contents, Selected, false);
		}

		internal Task UpdateSelected()
		{
			return Actions.Owner.View.SetContentsEnabledAsync(Actions.Owner.Contents, Selected);
		}
	}

	private sealed partial class ReviewUpdatesContext
	{
		public List<InstalledContent> Installed;

		public List<InstalledContent> Pending;

		public Progress<int> Progress;

		public ContentActionContext Owner;

		internal void ReportProgress(int done)
		{
			// Combines done with Pending.Count, for example 3 and 7, and puts the text on the
			// primary button.
			SetButtonText(Owner.PrimaryButton, $"{StringTable.ec()}{done}{StringTable.hg()}{Pending.Count}");
		}

		internal Task<List<(InstalledContent, string)>> UpdateManyAsync()
		{
			// Passes Progress so that counts come back through ReportProgress. No cancellation
			// token is given.
			return Owner.Owner.Contents.UpdateManyAsync(Pending, Progress, CancellationToken.None);
		}
	}
}
