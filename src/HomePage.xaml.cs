/*
 * Shows the active screen's console on the home page. On Loaded it finds the MainWindow host,
 * binds to its ActiveHome and subscribes to that screen's events, so focus, full-console,
 * online-list and console-change requests reach the handlers here. Console changes go through
 * ConsoleLogWriter into the Log box, and Enter in the input box hands the line to the screen.
 * Unloaded unsubscribes from the screen and the window. FitControls and FitLog rerun after layout
 * and on every window resize.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorroZo;

public partial class HomePage : Page
{
	/// <summary>Ko-fi donation page.</summary>
	public const string CoffeeUrl = "https://ko-fi.com/examplemaker";

	/// <summary>Patreon page.</summary>
	public const string PatreonUrl = "https://www.patreon.com/examplemaker";

	/// <summary>Vultr referral link.</summary>
	public const string VultrUrl = "https://www.vultr.com/?ref=REFERRAL_ID";

	/// <summary>InterServer referral link.</summary>
	public const string InterServerUrl = "https://www.interserver.net/r/REFERRAL_ID";

	// Guards against wiring the window's SizeChanged twice.
	private bool _wired;

	// The shell window. Null until the first Loaded.
	private MainWindow? _host;

	// The screen this page is currently drawn from.
	private IHomeScreen? _screen;

	// Breaks re-entrancy in FitLog().
	private bool _fitting;

	public HomePage()
	{
		InitializeComponent();

		// Resizes of the page's own grid refit only the controls pane, not the page height.
		LayoutRoot.SizeChanged += (_, _) => FitControls();
		Loaded += (_, _) =>
		{
			// Hosted outside a MainWindow, the page binds nothing and never fits its log.
			if (Window.GetWindow(this) is not MainWindow w)
				return;
			_host = w;
			// Loaded can fire again after Unloaded, so _wired keeps the window's SizeChanged
			// handler from being added twice; Unloaded resets it.
			if (!_wired)
			{
				w.SizeChanged += OnWindowSize;
				_wired = true;
			}
			// Rebinding to the same screen only reloads the log text, so repeated Loaded events
			// add no duplicate subscriptions.
			Bind(w.ActiveHome);

			// Fit once layout has run, at Loaded priority.
			Dispatcher.BeginInvoke(() => { FitControls(); FitLog(); },
				System.Windows.Threading.DispatcherPriority.Loaded);
		};

		// Take the events back when leaving.
		Unloaded += (_, _) =>
		{
			// Unsubscribing stops the screen from calling handlers on a page that is no longer
			// shown.
			Detach();
			if (_host is { } h)
				h.SizeChanged -= OnWindowSize;
			_host = null;
			_wired = false;
		};
	}

	/// <summary>
	/// Draws this page from <paramref name="home"/>.
	/// </summary>
	public void Bind(IHomeScreen home)
	{
		GameHeading.Text = GameCatalog.Current.Name;

		// The screen is already bound and subscribed here, so only the log text is refreshed.
		if (_screen == home && DataContext == home)
		{
			Log.Text = home.ConsoleLogText();
			return;
		}

		// Drops the previous screen's handlers before switching, so only one screen feeds this
		// page.
		Detach();
		_screen = home;
		DataContext = home;

		// A button whose command this game's home lacks is not shown.
		foreach (var button in ServerButtons.Children.OfType<Button>().Concat(InstallButtons.Children.OfType<Button>()))
			if (System.Windows.Data.BindingOperations.GetBinding(button, Button.CommandProperty) is { } command)
				button.Visibility = home.GetType().GetProperty(command.Path.Path) is null ? Visibility.Collapsed : Visibility.Visible;

		home.FocusInputRequested += FocusInput;
		home.FullConsoleRequested += ShowFullConsole;
		home.OnlineRequested += ShowOnline;
		home.ConsoleChanged += OnConsoleChanged;

		// Loads the full text after subscribing; later ConsoleChanged calls then append to or
		// replace it.
		Log.Text = home.ConsoleLogText();
	}

	private void Detach()
	{
		if (_screen is null)
			return;
		_screen.FocusInputRequested -= FocusInput;
		_screen.FullConsoleRequested -= ShowFullConsole;
		_screen.OnlineRequested -= ShowOnline;
		_screen.ConsoleChanged -= OnConsoleChanged;
		_screen = null;
	}

	private void LagFixClick(object sender, System.Windows.RoutedEventArgs e)
	{
		if (Window.GetWindow(this) is MainWindow w)
			ShellDialogs.LagFix(w);
	}

	private void SupportClick(object sender, System.Windows.RoutedEventArgs e) => ModUi.OpenUrl(CoffeeUrl);

	private void VultrClick(object sender, System.Windows.RoutedEventArgs e) => ModUi.OpenUrl(VultrUrl);

	private void InterServerClick(object sender, System.Windows.RoutedEventArgs e) => ModUi.OpenUrl(InterServerUrl);

	/// <summary>Applies the RAM the slider has settled on.</summary>
	private void RamReleased(object sender, System.Windows.RoutedEventArgs e)
	{
		if (DataContext is IHomeScreen home)
			home.ApplyRam();
	}

	private void OnWindowSize(object sender, System.Windows.SizeChangedEventArgs e)
	{
		FitControls();
		FitLog();
	}

	private void MoreExpanded(object sender, System.Windows.RoutedEventArgs e)
	{
		// Deferred to Loaded priority so the expanded panel has been measured before the pane is
		// capped and scrolled to it.
		Dispatcher.BeginInvoke(ShowMoreButtons, System.Windows.Threading.DispatcherPriority.Loaded);
	}

	private void ShowMoreButtons()
	{
		FitControls();
		MorePanel.BringIntoView();
	}

	/// <summary>
	/// Caps the controls pane so that 176px of the page are left below it, never less than 160px.
	/// </summary>
	private void FitControls()
	{
		// Skips passes before layout has given the grid a real height.
		if (LayoutRoot.ActualHeight < 200)
			return;

		// With a 600px grid the cap is 424; with a 300px grid 124 is raised to the 160 floor.
		double ceiling = Math.Max(160, LayoutRoot.ActualHeight - 176);
		// Ignoring sub-pixel changes avoids resetting MaxHeight on every resize pass.
		if (!double.IsNaN(ControlsScroll.MaxHeight) && Math.Abs(ControlsScroll.MaxHeight - ceiling) < 1)
			return;

		ControlsScroll.MaxHeight = ceiling;
	}

	public void RefitLog() => FitLog();

	/// <summary>
	/// Caps the page's height just below the window and below every ancestor that is smaller than the window.
	/// </summary>
	private void FitLog()
	{
		// _fitting blocks re-entry while MaxHeight is being set; windows under 300px are left
		// alone.
		if (_fitting || _host is null || _host.ActualHeight < 300)
			return;

		double ceiling = _host.ActualHeight - 64;

		double target = ceiling;
		System.Windows.DependencyObject cur = this;
		// Walks the visual ancestors; those 160px or smaller, or within 8px of the window, are
		// skipped. With an 800px window and a 700px ancestor, the target is min(736, 696) = 696.
		while (System.Windows.Media.VisualTreeHelper.GetParent(cur) is { } parent)
		{
			cur = parent;
			if (parent is not System.Windows.FrameworkElement f || f.ActualHeight <= 160)
				continue;
			if (f.ActualHeight >= _host.ActualHeight - 8)
				continue;
			target = Math.Min(target, f.ActualHeight - 4);
		}

		// Targets under 240px, or within 1px of the current cap, change nothing.
		if (target < 240 || (!double.IsNaN(MaxHeight) && Math.Abs(MaxHeight - target) < 1))
			return;

		_fitting = true;
		MaxHeight = target;
		// Removes any local Height so MaxHeight alone limits the page.
		ClearValue(System.Windows.FrameworkElement.HeightProperty);
		_fitting = false;
	}

	private void OnConsoleChanged(string text, int dropLines)
	{
		ConsoleLogWriter.Apply(Log, text, dropLines);
	}

	// Follows the tail of the log.
	private void LogChanged(object sender, TextChangedEventArgs e)
	{
		if (sender is TextBox t)
			t.ScrollToEnd();
	}

	/// <summary>Enter sends the line.</summary>
	private void InputKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Enter || DataContext is not IHomeScreen home)
			return;
		e.Handled = true;
		home.SendInputNow();
	}

	/// <summary>
	/// Moves keyboard focus to the input box, with the caret at the end.
	/// </summary>
	private void FocusInput()
	{
		InputBox.Focus();
		InputBox.CaretIndex = InputBox.Text.Length;
	}

	private void ShowFullConsole()
	{
		// Modal and sharing this page's DataContext, so the enlarged console reads and writes the
		// same screen.
		new FullConsoleWindow { DataContext = DataContext, Owner = Window.GetWindow(this) }.ShowDialog();
	}

	private void ShowOnline()
	{
		if (DataContext is not IHomeScreen home)
			return;
		var w = new WhoIsOnlineWindow { DataContext = home, Owner = Window.GetWindow(this) };
		// Closing the list tells the screen to stop collecting players.
		w.Closed += (_, _) => home.StopCollectingHomePlayers();
		w.ShowDialog();
	}
}
