/*
 * Lists curated community profiles in a search row above a scrolling host that
 * CommunityView.Profiles fills. Enter or the Search button runs the typed query; showing the page,
 * or an account change while visible, reloads it unfiltered.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MidnightLauncher.Ui;

namespace MidnightLauncher.Pages;
/// <seealso cref="MidnightLauncher.Pages.Page" />
public sealed class ProfilesPage : Page
{
	private readonly ContentControl _content;
	
	/// <summary>
	/// Initializes a new instance of the <see cref="ProfilesPage"/> class.
	/// </summary>
	public ProfilesPage()
	{
		_content = new ContentControl();
		
		var (searchField, searchBox) = Ui.Ui.Search("Search curated profiles · 240fps, rankedbox, pvp…", 280);
		// Marking Enter handled stops the key going on to other handlers; a null text searches as
		// empty.
		searchBox.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) {e.Handled = true; run();} };
		void run() => CommunityView.Profiles(_content, searchBox.Text ?? "");
		var searchRow = Ui.Ui.Row(8, searchField, Ui.Ui.Btn("Search", null, run, "square-left"));
		foreach (var c in searchRow.Children) c.VerticalAlignment = VerticalAlignment.Center;
		
		var grid = new Grid
		{ 
			RowDefinitions = RowDefinitions.Parse("Auto,*"),
			RowSpacing = 20
		};
		var scroll = new ScrollViewer { Content = _content }; Grid.SetRow(scroll, 1);
		grid.Children.Add(searchRow);
		grid.Children.Add(scroll);
		Content = grid;
		FollowAccount();
	}

	/// <summary>
	/// Each show loads the unfiltered list and leaves the box's text as it was.
	/// </summary>
	public override void Shown() => CommunityView.Profiles(_content, "");
}
