/*
 * A second console window bound to the caller's IHomeScreen. It subscribes to ConsoleChanged on
 * Loaded and unsubscribes on Closed, and Enter sends input through the screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace DorroZo;

/// <summary>
/// An enlarged console, fed from the same screen as the home page's log.
/// </summary>
public partial class FullConsoleWindow : FluentWindow
{
	private IHomeScreen? _home;

	public FullConsoleWindow()
	{
		InitializeComponent();

		// The caller sets DataContext before showing the window, so the screen is only read once
		// the window has loaded.
		Loaded += (_, _) =>
		{
			if (DataContext is not IHomeScreen home)
				return;

			_home = home;
			home.ConsoleChanged += OnConsoleChanged;
			Log.Text = home.ConsoleLogText();
		};

		Closed += (_, _) =>
		{
			if (_home is null)
				return;
			// Stops the screen from writing into a closed window's log.
			_home.ConsoleChanged -= OnConsoleChanged;
			_home = null;
		};
	}

	private void OnConsoleChanged(string text, int dropLines)
	{
		ConsoleLogWriter.Apply(Log, text, dropLines);
	}

	private void LogChanged(object sender, TextChangedEventArgs e)
	{
		if (sender is System.Windows.Controls.TextBox t)
			t.ScrollToEnd();
	}

	private void InputKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Enter || DataContext is not IHomeScreen home)
			return;
		e.Handled = true;
		home.SendInputNow();
	}

	private void CloseClick(object sender, RoutedEventArgs e) => Close();
}
