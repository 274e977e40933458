using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Midnight.Bedrock;
using Midnight.Launcher.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Resources;
using MidnightLauncher.Ui;

namespace MidnightLauncher;
public sealed partial class ControlWindow : Window
{
private sealed class PageSaveContext
{
public ControlWindow Window;
public TextBox PageNameBox;
public ComboBox PageSelector;
internal void ReloadPages()
{
Window.SelectPage(StringTable.cs(), null);
}
internal async Task SavePageAsync(bool isNew)
{
var payload = new PagePayload();
payload.PageName = PageNameBox.Text?.Trim() ?? StringTable.O();
// An empty or whitespace-only name is rejected before any server call; Trim plus the fallback
// makes a null Text land here as well.
if (payload.PageName.Length == 0) { Window.ShowStatus(StringTable.anj(), true); return; }
// Only a save-as-new sends the tag of the currently selected page; an update always sends a null
// tag.
payload.Tag = isNew ? (PageSelector.SelectedItem as ComboBoxItem)?.Tag as string : null;
payload.Response = null;
// RunActionAsync returning false stops here, so the name box keeps its text and no status message
// is shown.
if (!await Window.RunActionAsync(payload.SendToServerAsync, null)) return;
// The name echoed back by the server wins; the locally typed name is used only when the response
// lacks that field.
var name = payload.Response?[StringTable.aN()]?.GetValue<string>() ?? payload.PageName;
string message;
// The longer message is built only for a new save whose response carries a nested object;
// otherwise the short form is used.
if (isNew && payload.Response?[StringTable.Cn()] as JsonObject is { } created)
message = name + StringTable.ani() + ReadString(created, StringTable.aN()) + StringTable.ank();
else
message = name + StringTable.anf();
Window.ShowStatus(message, false);
PageNameBox.Text = StringTable.O();
// The content is reloaded only while the page list itself is showing, so other views are left as
// they are.
if (Window.selectedPage == StringTable.cs()) Window.ReloadContentAsync();
}
internal Task SaveAsNewAsync() => SavePageAsync(true);
internal Task SaveAsUpdateAsync() => SavePageAsync(false);
}
private sealed class PagePayload
{
public string PageName;
public string? Tag;
public JsonObject? Response;
internal async Task SendToServerAsync()
{
// The page name is escaped because it is placed inside the URL path.
Response = await Client.OwnerCallAsync(HttpMethod.Put, StringTable.vO() + Uri.EscapeDataString(PageName) + StringTable.vR(), new { tag = Tag }, default) as JsonObject;
}
}
private sealed class StudioCodeContext
{
public ComboBox CosmeticBox;
public TextBox CodeBox;
public ControlWindow Window;
public TextBox TitleBox;
public TextBox StatusBox;
public TextBox NoteBox;
internal async Task CopyStudioCodeAsync()
{
var request = new StudioCodeRequest();
request.Owner = this;
request.Cosmetic = (CosmeticBox.SelectedItem as ComboBoxItem)?.Tag as Cosmetic;
request.Amount = ParsePositiveInt(CodeBox).GetValueOrDefault();
// The request is refused only when both are missing, so an amount with no cosmetic, or a cosmetic
// with a zero amount, still goes through.
if (request.Amount == 0 && request.Cosmetic == null) { Window.ShowStatus(StringTable.anL(), true); return; }
request.CreatedCode = null;
if (!await Window.RunActionAsync(request.CreateCodeAsync, null)) return;
// When no clipboard is available the copy is skipped silently, and the success status is still
// shown.
if (Window.Clipboard is { } clipboard) await clipboard.SetTextAsync(request.CreatedCode!.Code);
Window.ShowStatus(StringTable.anl(), false);
Window.ReloadContentAsync();
}
internal void SetBusy(bool enabled)
{
StatusBox.IsEnabled = enabled;
// Enabling fills in a default text only when the box is blank; disabling always clears it, so a
// disabled field sends no value.
if (enabled && string.IsNullOrWhiteSpace(StatusBox.Text)) StatusBox.Text = StringTable.vT();
if (!enabled) StatusBox.Text = StringTable.O();
}
}
private sealed class StudioCodeRequest
{
public int Amount;
public Cosmetic? Cosmetic;
public StudioCode? CreatedCode;
public StudioCodeContext Owner;
internal async Task CreateCodeAsync()
{
// A blank title is sent as null rather than as an empty string.
CreatedCode = await Client.StudioCreateCodeAsync(string.IsNullOrWhiteSpace(Owner.TitleBox.Text) ? null : Owner.TitleBox.Text.Trim(), Amount, Cosmetic?.Id, ParsePositiveInt(Owner.StatusBox), ParsePositiveInt(Owner.NoteBox), CancellationToken.None);
}
}
private sealed class CodeRowState
{
public string Code;
public StudioCodeContext Owner;
public Func<Task>? DeleteCallback;
internal async Task CopyCodeAsync()
{
if (Owner.Window.Clipboard is { } clipboard) await clipboard.SetTextAsync(Code);
Owner.Window.ShowStatus(StringTable.anM(), false);
}
internal async Task DeleteCodeWithConfirmAsync()
{
// The delegate is cached on first use, so repeated clicks reuse the same callback instance.
if (await Owner.Window.RunActionAsync(DeleteCallback ??= new Func<Task>(DeleteCodeAsync), StringTable.anm())) Owner.Window.ReloadContentAsync();
}
internal Task DeleteCodeAsync() => Client.StudioDeleteCodeAsync(Code, CancellationToken.None);
}
#if TAG_EDITOR // Left out: the tag editor page that creates this state is missing, and with it the swatch, theme and
                // save closures it calls and the swatch tables (blanked in ControlWindow.WindowChrome).
private sealed partial class HomeContext
{
public string? SelectedKey;
public ContentControl PreviewHost;
public TextBox TitleBox;
public string Title;
public string Subtitle;
public string? ActiveTag;
public string Icon;
public bool IsHighlighted;
public string Background;
public string Foreground;
public string Border;
public WrapPanel ChipPanel;
public List<string> Tags;
public ControlWindow Owner;
internal bool MatchesSelectedKey(JsonNode? node) => ReadString(node, StringTable.r()) == SelectedKey;
internal void RefreshPreview()
{
var title = TitleBox.Text;
// When the title box is empty, the preview falls back to placeholder text so the pill never
// renders blank.
PreviewHost.Content = Ui.TagPill.Make(new Ui.TagPill.Look(title != null && title.Length > 0 ? title : StringTable.Cx(), Title, Subtitle, ActiveTag, Icon, IsHighlighted, Background, Foreground, Border));
}
internal void OnTitleChanged(object? _, TextChangedEventArgs __) => RefreshPreview();
internal StackPanel BuildRow(Func<string> now, Action<string> pick, bool showClear, string title)
{
var builder = new SwatchRowBuilder();
builder.Runner = this;
builder.ShowClear = showClear;
builder.GetSelected = now;
builder.OnPick = pick;
builder.PickerTitle = title;
builder.SwatchPanel = Ui.Ui.Row(5, Array.Empty<Control>());
builder.Rebuild();
return builder.SwatchPanel;
}
internal string GetTitle() => Title;
/// <summary>
/// A null value leaves the previous title in place, whereas SetSubtitle accepts null.
/// </summary>
internal void SetTitle(string value) { Title = value ?? Title; }
internal string GetSubtitle() => Subtitle;
internal void SetSubtitle(string value) { Subtitle = value; }
internal void RebuildChips()
{
ChipPanel.Children.Clear();
// A null entry is placed first so a "no tag" chip always leads the list; it is drawn as an icon
// rather than text.
foreach (var name in Tags.Prepend((string?)null))
{
var handler = new ProfileSelectHandler();
handler.Runner = this;
var chip = Ui.Ui.Classes(new Button { Content = name == null ? (object)Ui.Icons.Themed(StringTable.f(), StringTable.BW(), 11, 2) : Ui.Ui.Text(name), Width = 28, Height = 26, Padding = new Avalonia.Thickness(0), MinHeight = 0, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center }, StringTable.lP());
// The chip matching ActiveTag is marked; for null this marks the leading chip.
if (name == ActiveTag) chip.Classes.Add(StringTable.lp());
handler.Choice = name;
chip.Click += handler.OnSelected;
ChipPanel.Children.Add(chip);
}
}
internal WrapPanel BuildWrapPanel((string, string)[] options, Func<string> getSelected, Action<string> onChosen)
{
var builder = new ThemeListBuilder();
builder.Runner = this;
builder.Swatches = options;
builder.GetSelectedColor = getSelected;
builder.OnColorChosen = onChosen;
builder.Panel = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
builder.Rebuild();
return builder.Panel;
}
internal string GetIcon() => Icon;
internal void SetIcon(string value) { Icon = value; }
internal string GetBackground() => Background;
internal void SetBackground(string value) { Background = value; }
internal string GetForeground() => Foreground;
internal void SetForeground(string value) { Foreground = value; }
internal string GetBorder() => Border;
internal void SetBorder(string value) { Border = value; }
internal void SetHighlighted(bool value)
{
IsHighlighted = value;
RefreshPreview();
}
internal object CreateLook() => new { title = Title, subtitle = Subtitle, tag = ActiveTag, icon = Icon, highlighted = IsHighlighted, background = Background, foreground = Foreground, border = Border };
internal async Task SaveTagAsync()
{
var request = new OwnerUpdateRequest();
request.Runner = this;
if (string.IsNullOrWhiteSpace(TitleBox.Text)) { Owner.ShowStatus(StringTable.anN(), true); return; }
var name = TitleBox.Text.Trim();
request.Payload = new { name, title = Title, subtitle = Subtitle, tag = ActiveTag, icon = Icon, highlighted = IsHighlighted, background = Background, foreground = Foreground, border = Border };
bool saved;
// With no selected key the tag is created with a POST; otherwise the existing one is updated with
// a PATCH.
if (SelectedKey == null)
saved = await Owner.RunActionAsync(request.SendPost, StringTable.xa() + name + StringTable.Xz());
else
saved = await Owner.RunActionAsync(request.SendPatch, StringTable.ann() + name + StringTable.Xz());
if (saved)
{
// The stale error is cleared only after a successful save, before the reload redraws the view.
Owner.lastError = null;
Owner.ReloadContentAsync();
}
}
internal void ClearSelection()
{
Owner.lastError = null;
Owner.ReloadContentAsync();
}
internal Control BuildTagItem((string, string) item)
{
var request = new SwatchSyncRequest();
request.Host = this;
request.Swatch = item;
return CreateAsyncButton(request.Swatch.Item1, request.Swatch.Item2, request.SendSwatch);
}
}
#endif
}
