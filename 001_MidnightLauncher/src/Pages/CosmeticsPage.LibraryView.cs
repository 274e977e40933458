/*
 * Builds the library side of the cosmetics page and drives the editors opened from it.
 * BuildCategoryLayout puts a chip row over the view chosen by keyPrefix. Each tab view first asks
 * BuildStatusView whether an offline, banned, signed-out, error or loading state should replace
 * it. The views are built from the cached library, with galleries whose shown counts are
 * remembered in tabIndexes under per-tab keys. Each editor follows the same cycle: opening sets
 * its field, switches activeTab, calls RebuildTabs and hosts the view in editorHost. Closing
 * clears that field, shows mainPanel and the content again, and reloads the library so saved
 * changes appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MidnightLauncher.Ui;
using Resources;
using Accounts = global::Midnight.Launcher.Accounts;
using Midnight.Launcher.Services;
using static MidnightLauncher.Ui.Ui;

namespace MidnightLauncher.Pages;

public sealed partial class CosmeticsPage : Page, IArgumentPage, IBackPage
{
	/// <summary>
	/// Only the content is moved to row 1; the chips stay in the grid's default row 0. Each chip is
	/// marked selected when its id equals keyPrefix, and clicking it goes through
	/// ChipContext.SelectTab. Any keyPrefix that none of the switch arms match falls through to the
	/// full BuildSkinsView().
	/// </summary>
	private Avalonia.Controls.Control BuildCategoryLayout()
	{
		WrapPanel chips = new();
		chips.ItemSpacing = 6;
		chips.LineSpacing = 6;
		Avalonia.Controls.Control content;
		foreach ((var id, var name) in new[] {
			(StringTable.PL(), StringTable.oC()), (StringTable.aFp(), StringTable.aFQ()), (StringTable.aFK(), StringTable.pH()), (StringTable.aFq(), StringTable.ph()), (StringTable.aFR(), StringTable.pI()), (StringTable.aFk(), StringTable.pi()), (StringTable.aFL(), StringTable.pJ()), (StringTable.aFl(), StringTable.pj()), (StringTable.aFM(), StringTable.aFr())
		})
		{
			chips.Children.Add(Ui.Ui.Chip(name, id == this.keyPrefix, new ChipContext { Page = this, Tab = id }.SelectTab, null));
		}
		Avalonia.Controls.Control view = this.keyPrefix switch
		{
			var tab when tab == StringTable.aFK() => BuildCapeTab(),
			var tab when tab == StringTable.aFq() => BuildSlotTab(StringTable.gv()),
			var tab when tab == StringTable.aFR() => BuildSlotTab(StringTable.Be()),
			var tab when tab == StringTable.aFk() => BuildWearableTab(),
			var tab when tab == StringTable.aFL() => BuildTrimTab(),
			var tab when tab == StringTable.aFl() => BuildModelTab(),
			var tab when tab == StringTable.aFM() => BuildOfficialTab(),
			var tab when tab == StringTable.aFp() => BuildSkinsView(true),
			_ => BuildSkinsView()
		};
		content = view;
		Avalonia.Controls.Grid layout = new() { RowDefinitions = Avalonia.Controls.RowDefinitions.Parse(StringTable.BH()),
			RowSpacing = 16
		};
		Avalonia.Controls.Grid.SetRow(content, 1);
		layout.Children.Add(chips);
		layout.Children.Add(content);
		return layout;
	}

	/// <summary>
	/// The order of the checks decides the result: offline and banned win over everything, then a
	/// missing or signed-out account, and only then the library. Null is returned only once the
	/// library is loaded, and the caller takes null as the signal to build its real view. A stored
	/// lastStatus shows an error state whose button calls RebuildLists.
	/// </summary>
	private Avalonia.Controls.Control? BuildStatusView(string icon, string subject)
	{
		if (Page.State.Status == ServicesStatus.Offline)
		{
			return Ui.Ui.State(icon, StringTable.aFS(), StringTable.aFs() + subject + StringTable.aFT(), null, false);
		}
		if (Page.State.Status == ServicesStatus.Banned)
		{
			return FriendsPage.Banned();
		}
		if (Page.State.Account == null || Page.State.Status == ServicesStatus.SignedOut)
		{
			return Ui.Ui.State(StringTable.Cb(), StringTable.aFt() + Ui.Ui.Title(subject), Page.State.StatusDetail ?? StringTable.aFU() + subject + StringTable.aFu(), null, false);
		}
		if (this.library != null)
			return null;
		if (this.lastStatus != null)
		{
			return Ui.Ui.State(StringTable.dv(), StringTable.aFV() + Ui.Ui.Title(subject) + StringTable.aFv(), this.lastStatus, Ui.Ui.Btn(StringTable.yJ(), StringTable.bz(), RebuildLists), true);
		}
		if (Page.State.Services == null)
			return Loading(StringTable.aFW());
		// This load is started without being awaited. Every build made while library and
		// lastStatus are both still null starts it again.
		ReloadLibraryAsync();
		return Loading(StringTable.aFw() + subject);
	}

	/// <summary>
	/// Sections are added in a fixed order: primary capes, the two slot groups, effects, trims,
	/// models, then official capes. The official capes appear only in the full view and only for a
	/// Microsoft account that has capes.
	/// </summary>
	private Avalonia.Controls.Control BuildSkinsView(bool favoritesOnly = false)
	{
		LayoutContext context = new() { Page = this };
		if (this.BuildStatusView(StringTable.ek(), StringTable.aG()) is Avalonia.Controls.Control status)
			return status;
		// library is non-null here because BuildStatusView returns null only after it is loaded.
		// The favorites copy keeps the same Equipped, so tiles are still marked as worn.
		context.Library = !favoritesOnly ? this.library : new Library
		{
			Cosmetics = library.Cosmetics.Where(IsFavorite).ToList(),
			Equipped = library.Equipped
		};
		context.Panel = Col(22);
		var capes = SortCosmetics(context.Library.Cosmetics.Where(CosmeticFilters.Instance.IsPrimary));
		if (capes.Count > 0)
			context.AddSection(StringTable.pH(), this.BuildGallery(this.keyPrefix + StringTable.aFX(), capes, context.BuildCapeItem, 12));
		foreach ((var group, var title) in new[]
		{
			(StringTable.gv(), StringTable.ph()), (StringTable.Be(), StringTable.pI())
		})
		{
			CategoryContext category = new() { Parent = context, Type = group };
			var items = SortCosmetics(context.Library.Cosmetics.Where(category.MatchesType));
			if (items.Count == 0)
				continue;
			// The group type is part of the key, so the two slot galleries keep their remembered
			// counts apart.
			context.AddSection(title, this.BuildGallery(this.keyPrefix + StringTable.di() + category.Type, items, category.BuildTypeItem, 12));
		}
		var effects = SortCosmetics(context.Library.Cosmetics.Where(CosmeticFilters.Instance.IsEffectType));
		if (effects.Count > 0)
			context.AddSection(StringTable.pi(), this.BuildGallery(this.keyPrefix + StringTable.aFx(), effects, context.BuildEffectItem, 12));
		var trims = SortCosmetics(context.Library.Cosmetics.Where(CosmeticFilters.Instance.IsTrimType));
		if (trims.Count > 0)
		{
			WrapPanel trimPanel = new() { ItemSpacing = 10, LineSpacing = 10 };
			// Trims are not loaded in batches; every tile is built at once and marked worn when
			// its Id equals Equipped.Trim.
			foreach (var trim in trims)
				trimPanel.Children.Add(this.MakeTrimTile(trim, trim.Id == context.Library.Equipped.Trim));
			context.AddSection(StringTable.pJ(), trimPanel);
		}
		if (context.Library.Cosmetics.Any(context.IsModelCosmetic))
		{
			context.AddSection(StringTable.pj(), this.CosmeticsPanel(context.Library, null, 12));
		}
		if (!favoritesOnly)
		{
			Accounts.Account? account = Page.State.Account;
			if (account != null && account.Kind == Accounts.AccountKind.Microsoft && account.Capes is { Count: > 0 })
			{
				var officialCapes = account.Capes.Where(context.MatchesAlias).ToList();
				if (officialCapes.Count > 0)
				{
					WrapPanel capePanel = new() { ItemSpacing = 10, LineSpacing = 10 };
					foreach (var cape in officialCapes)
						capePanel.Children.Add(this.OfficialCapeTile(account, cape));
					context.AddSection(StringTable.aFr(), capePanel);
				}
			}
		}
		// The number of sections is passed in, so a search state can replace the view before the
		// empty-state check below runs.
		if (this.CreateSearchState(context.Panel.Children.Count) is Avalonia.Controls.Control search)
			return search;
		if (context.Panel.Children.Count == 0)
			return !favoritesOnly ? Ui.Ui.State(StringTable.ek(), StringTable.PY(), StringTable.aFY(), null, false) : Ui.Ui.State(StringTable.fV(), StringTable.aFy(), StringTable.aFZ(), null, false);
		return new Avalonia.Controls.ScrollViewer { Content = context.Panel };
	}

	/// <summary>
	/// A wrap of tiles showing the first <paramref name="count"/> items, or as many as were shown under
	/// the same key before a rebuild, with a button that adds the next ones.
	/// </summary>
	private Control BuildGallery<T>(string key, IReadOnlyList<T> items, Func<T, Control> factory, int count)
	{
		// Math.Max keeps a rebuild from shrinking a gallery the user has expanded. With count 12,
		// a stored 36 loads 36 items, while a key with no entry yields 0 and loads 12.
		var loader = new LazyItemLoader<T> { Items = items, ItemFactory = factory, Page = this, PageKey = key };
		loader.ItemPanel = new WrapPanel { ItemSpacing = 10, LineSpacing = 10 };
		loader.Host = Col(10, loader.ItemPanel);
		loader.LoadBatch(Math.Max(count, tabIndexes.GetValueOrDefault(key)));
		return loader.Host;
	}

	/// <summary>
	/// The key is expected to be a prefix, a colon, then the cosmetic id. A worn item's button gets
	/// one extra class and has its background and border bound to theme resources. Otherwise, if
	/// the key equals SelectedPresetId, it gets a different class. Each button is recorded in
	/// chipButtons together with its key.
	/// </summary>
	private Avalonia.Controls.Button BuildCosmeticButton(string key, Avalonia.Controls.Control preview, string label, bool active, Action onSelect, Func<Task>? onApply)
	{
		SlotContext slot = new() { Page = this, Tab = key, Callback = onSelect };
		preview.HorizontalAlignment = HorizontalAlignment.Center;
		Avalonia.Controls.TextBlock caption = Text(label);
		caption.HorizontalAlignment = HorizontalAlignment.Center;
		caption.TextTrimming = TextTrimming.CharacterEllipsis;
		caption.MaxWidth = 116;
		var action = active
			? BtnAsync(StringTable.afA(), null, onApply!, StringTable.F())
			: BtnAsync(StringTable.aFz(), null, onApply!, StringTable.F(), StringTable.ge());
		action.HorizontalAlignment = HorizontalAlignment.Center;
		if (active)
		{
			action.Bind(Avalonia.Controls.Button.BackgroundProperty, action.GetResourceObservable(StringTable.TR()));
			action.Bind(Avalonia.Controls.Button.BorderBrushProperty, action.GetResourceObservable(StringTable.fA()));
		}
		StackPanel panel = Col(8, preview, caption, action);
		panel.Margin = new Thickness(10);
		// "cape:abc" gives "abc". With no colon, IndexOf returns -1, so the slice starts at 0 and
		// the whole key is used.
		slot.CosmeticId = slot.Tab[(slot.Tab.IndexOf(':') + 1)..];
		Avalonia.Controls.Grid body = new();
		body.Children.Add(panel);
		// Keys that start with this table prefix get no favorite toggle and no hover handlers.
		if (!slot.Tab.StartsWith(StringTable.afa(), StringComparison.Ordinal))
		{
			FavoriteToggle favorite = new() { Owner = slot };
			favorite.Button = new Avalonia.Controls.Button()
			{
				Width = 24,
				Height = 24,
				Padding = new Thickness(0),
				HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
				VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
				Margin = new Thickness(5),
			}.Classes(StringTable.g());
			favorite.Button.Click += favorite.OnFavoriteClick;
			favorite.Refresh(false);
			body.Children.Add(favorite.Button);
			body.PointerEntered += favorite.OnFavoritePointerEnter;
			body.PointerExited += favorite.OnFavoritePointerLeave;
		}
		Avalonia.Controls.Button button = new Avalonia.Controls.Button()
		{
			Content = body,
			Width = 136,
		}.Classes(StringTable.BX());
		if (active)
		{
			button.Classes.Add(StringTable.J());
		}
		else if (slot.Tab == this.SelectedPresetId)
		{
			button.Classes.Add(StringTable.si());
		}
		button.Click += slot.OnTabClick;
		this.chipButtons.Add((slot.Tab, button));
		return button;
	}

	/// <summary>
	/// The account is reloaded only when a draft name existed. The pending model, the model files
	/// and the armor preview are dropped, and the effect preview goes back to the equipped effect.
	/// The equipped cape is then applied again, or null if the library is not loaded. None of the
	/// async calls here are awaited.
	/// </summary>
	private void RebuildSkinState()
	{
		this.SelectedPresetId = null;
		if (this.draftName != null)
		{
			this.draftName = null;
			this.LoadAccountAsync(Page.State.Account);
		}
		this.pendingModel = null;
		this.modelFiles = [];
		this.ClearArmorPreview();
		this.skinPreview.SetEffect(this.SelectedEffectSpec());
		InitializeAsync();
		ReloadAsync();
		this.ApplyCosmeticAsync(library?.Cosmetics.FirstOrDefault(IsEquippedCape), null, true);
	}

	/// <summary>
	/// The armor preview is used only for a cosmetic that has a Trim and for which ArmorPictures
	/// returns a look for the current armorSelection. Any other cosmetic clears the preview and
	/// only changes the footer text. This is the only place that sets selectedCosmetic.
	/// </summary>
	internal void PreviewCosmetic(Cosmetic cosmetic)
	{
		ArmorLook? look = cosmetic.Trim == null ? null : ArmorPictures.Of(armorSelection);
		if (look == null)
		{
			this.ClearArmorPreview();
			footerLabel.Text = cosmetic.Name + StringTable.afB();
			return;
		}
		this.selectedCosmetic = cosmetic;
		skinPreview.SetArmor(look, cosmetic.Trim);
		armorPanel.IsVisible = true;
		skinPreview.ShowFront();
		footerLabel.Text = StringTable.afb() + cosmetic.Name;
	}

	private void ClearArmorPreview()
	{
		// ClearArmorPreview does nothing while nothing is being previewed, so calling it
		// repeatedly leaves the preview untouched.
		if (this.selectedCosmetic == null)
		{
			return;
		}
		this.selectedCosmetic = null;
		skinPreview.SetArmor(null, null);
		armorPanel.IsVisible = false;
	}

	private EffectSpec? SelectedEffectSpec()
	{
		// This is null when the library is not loaded or when no equipped effect is found.
		return this.library?.Cosmetics.FirstOrDefault(IsEquippedEffect)?.Effect;
	}

	internal void SetEffectPreview(EffectSpec? effect) => this.skinPreview.SetEffect(effect);

	internal void HandleSkinAction(string action)
	{
		// The action is compared against table entries in turn, and any action that matches none
		// of them just reloads.
		if (action == StringTable.Hu())
		{
			this.skinPreview.SetEffect(this.SelectedEffectSpec());
		}
		else if (action == StringTable.mI())
		{
			this.ApplySkinData(null, null);
		}
		else if (action == StringTable.HV())
		{
			this.ClearArmorPreview();
		}
		else if (action == StringTable.ek())
		{
			// The active cape is applied again before the reload.
			this.ApplyCosmeticAsync(library?.Cosmetics.FirstOrDefault(IsCapeActive), null, true);
			ReloadAsync();
		}
		else
		{
			ReloadAsync();
		}
	}

	internal void PreviewEffectSpec(EffectSpec? effect)
	{
		this.skinPreview.SetEffect(effect);
		// A null effect clears the preview without turning the model; only a real effect turns it
		// to the front.
		if (effect != null)
		{
			this.skinPreview.ShowFront();
		}
	}

	internal void ShowBackPreview()
	{
		this.skinPreview.ShowBack();
	}

	internal void OpenCapeEditor(MidnightLauncher.Ui.CapeDocument d, Cosmetic cosmetic, string title, string location)
	{
		// The passed CloseCapeEditor is what closes the editor and restores the page.
		this.capeEditor = new CapeEditorView(this, d, cosmetic, title, location, CloseCapeEditor);

		// While the cape editor is open, cancel and confirm are hidden, the body-elytra and back
		// buttons are shown, and the both-elytra and back-icon buttons are hidden.
		this.cancelButton.IsVisible = false;
		this.confirmButton.IsVisible = false;
		this.bodyElytraButton.IsVisible = this.backButton.IsVisible = true;
		this.bothElytraButton.IsVisible = this.backIconButton.IsVisible = false;
		this.activeTab = StringTable.oY();
		RebuildTabs();
		
		this.editorHost.Content = this.capeEditor;
		// A cape clears the elytra preview. A shield shows the shield view, and every other kind
		// shows the back.
		if (d.Kind == PaintKind.Cape)
		{
			skinPreview.SetElytra(null);
		}
		if (d.Kind == PaintKind.Shield)
		{
			skinPreview.ShowShield();
		}
		else
		{
			skinPreview.ShowBack();
		}
		FadeIn(this.capeEditor, 4, 150);
	}

	/// <summary>
	/// The editor's "use" step: the drawing is saved to the services, over the item being edited or
	/// as a new one for granted players only, then the editor closes and the item is worn in its slot.
	/// </summary>
	internal async Task SaveCapeAsync(CapeDocument doc, Cosmetic? editing, string? name)
	{
		// Without services the method returns silently and nothing is saved.
		if (Page.State.Services is not { } services) return;
		try
		{
			var png = CapeImaging.Encode(doc);
			// An edited item has its texture replaced. Otherwise a new item is created under the
			// trimmed name, or under the kind's noun when the name is blank.
			var worn = editing != null
				? await services.StudioReplaceTextureAsync(editing.Id, png)
				: await services.StudioCreateAsync(string.IsNullOrWhiteSpace(name) ? PaintKinds.Noun(doc.Kind) : name.Trim(), StringTable.aFd(), png, default, PaintKinds.Type(doc.Kind));
			// These steps run only after a successful save. A ServicesException leaves the editor
			// open with its draft and shows a toast; other exceptions propagate to the caller.
			doc.Dirty = false;
			CapeEditorView.ForgetDraft();
			CloseCapeEditor();
			// A cape goes back to the cape slot, and any other kind is equipped under the type
			// returned by the services.
			if (doc.Kind == PaintKind.Cape) await EquipCapeAsync(worn);
			else await EquipGearAsync(worn.Type, worn);
		}
		catch (ServicesException ex) { Page.State.Toast(ex.Message, StringTable.Bl()); }
	}

	/// <summary>
	/// Equip buttons are updated after the editor is closed. The library reload brings in the item
	/// that was just created or replaced.
	/// </summary>
	private void CloseCapeEditor()
	{
		this.capeEditor = null;
		footerLabel.Text = StringTable.O();
		UpdateEquipButtons();
		this.mainPanel.IsVisible = true;
		this.ShowContent(true);
		this.ReloadLibraryAsync();
	}

	internal void OpenEffectEditor(Cosmetic cosmetic)
	{
		// The cosmetic may be null, in which case the type falls back to the same table entry that
		// HandleSkinAction uses to restore the equipped effect.
		this.effectEditor = new EffectEditorView(this, cosmetic, cosmetic?.Type ?? StringTable.Hu(), cosmetic?.Effect, CloseEffectEditor);
		footerLabel.Text = StringTable.O();
		this.activeTab = StringTable.oY();
		this.RebuildTabs();
		editorHost.Content = this.effectEditor;
		// An effect whose shape matches this entry is shown from the back; all others are shown
		// from the front.
		if (cosmetic?.Effect?.Shape == StringTable.iP())
		{
			skinPreview.ShowBack();
		}
		else
		{
			skinPreview.ShowFront();
		}
		FadeIn(this.effectEditor, 4, 150);
	}

	private void CloseEffectEditor()
	{
		this.effectEditor = null;
		mainPanel.IsVisible = true;
		// The editor may have previewed some other effect, so the equipped effect is restored
		// here.
		skinPreview.SetEffect(SelectedEffectSpec());
		this.ShowContent(true);
		this.ReloadLibraryAsync();
	}

	internal void OpenTrimEditor(Cosmetic cosmetic)
	{
		this.trimEditor = new TrimEditorView(this, cosmetic, CloseTrimEditor);
		footerLabel.Text = StringTable.O();
		this.activeTab = StringTable.oY();
		this.RebuildTabs();
		editorHost.Content = this.trimEditor;
		FadeIn(this.trimEditor, 4, 150);
	}

	private void CloseTrimEditor()
	{
		this.trimEditor = null;
		mainPanel.IsVisible = true;
		this.ShowContent(true);
		this.ReloadLibraryAsync();
	}

	internal void OpenWearableEditor()
	{
		this.wearableEditor = new WearableEditorView(this, CloseWearableEditor);
		footerLabel.Text = StringTable.O();
		this.activeTab = StringTable.oY();
		this.RebuildTabs();
		editorHost.Content = this.wearableEditor;
		FadeIn(this.wearableEditor, 4, 150);
	}

	private void CloseWearableEditor()
	{
		this.wearableEditor = null;
		// The pending model is cleared before InitializeAsync, so the preview is rebuilt without
		// any unsaved model.
		this.pendingModel = null;
		mainPanel.IsVisible = true;
		InitializeAsync();
		this.ShowContent(true);
		this.ReloadLibraryAsync();
	}

	internal void ApplySkinData(JsonObject? model, byte[]? texture)
	{
		this.modelFiles = [];
		// A pending model is kept only when both the model and the texture are present; passing
		// nulls drops it. The model files are always reset.
		this.pendingModel = model == null || texture == null ? null : (model, texture);
		if (model?[StringTable.Lz()] != null) {
			skinPreview.ShowFront();
		}
		this.InitializeAsync();
	}
}
