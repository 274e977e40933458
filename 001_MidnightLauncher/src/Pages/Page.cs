using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using MidnightLauncher.Ui;
using System.Threading.Tasks;

namespace MidnightLauncher.Pages;

public sealed record BrowseRequest(
	Midnight.Launcher.Content.ContentType Type,
	Midnight.Launcher.Instances.Instance Instance
);

/// <summary>A page that is handed what to show when navigated to (an instance, a player, a request).</summary>
public interface IArgumentPage
{
    void Open(object argument);
}

/// <summary>A page with a back step of its own (a detail over a list); true when it took the step.</summary>
public interface IBackPage
{
    bool GoBack();
}

public abstract class Page : UserControl
{
    public virtual void Shown() { }
	
	public virtual void Hidden() { }
	
	public virtual void Fresh() { }
	
	public virtual string FooterHint => "";
	
	public virtual Control? FooterControl() => null;
	
	public virtual bool CanLeave() => true;

    public virtual Task<bool> ConfirmLeaveAsync() => Overlay.Confirm("Unsaved Changes", "Leave without saving?", "Cancel", confirmDestructive: true);

    public virtual void DiscardChanges() { }

    protected static Control Framed(
		string title, 
		string subtitle, 
		Control content, 
		params Control[] right
	)
	{
		var g = new Grid
		{ 
			RowDefinitions = RowDefinitions.Parse("Auto,*"), RowSpacing = 20
		};
		// The header goes in row 0 by default, and the content fills the star row beneath it.
		Grid.SetRow(content, 1);
		g.Children.Add(Cards.Header(title, subtitle, right));
		g.Children.Add(content);
		return g;
	}

	/// <summary>
    /// Re-run Shown() when the current account changes (and only while visible).
    /// </summary>
	protected void FollowAccount()
	{
		var services = State.Services;		
		
        void catchUp()
        {
            // A services change that the account-switch handler already recorded is skipped here,
            // so one switch triggers at most one refresh.
            if (ReferenceEquals(State.Services, services)) return;
            services = State.Services;	
			
            // Hidden pages only track the latest services; they refresh through their own Shown()
            // call when displayed.
            if (IsVisible) Shown();
        }
		
		State.AccountSwitched += () =>
		{
			// Recording the services instance first keeps the following ServicesChanged event from
			// calling Shown() a second time.
			services = State.Services;   
			if (IsVisible) Shown();        
		};
		State.ServicesChanged += catchUp;
	}

	protected static new AppState State => App.State;

	protected static Overlay Overlay => Overlay.Current;
	
	protected static MainWindow Main => MainWindow.Instance;
}
