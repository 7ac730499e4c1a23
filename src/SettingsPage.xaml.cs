/*
 * Binds to the main window's settings and reloads them on each Loaded; the two buttons open a
 * colour picker seeded with the current colour.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorroZo;

public partial class SettingsPage : Page
{
	public SettingsPage()
	{
		InitializeComponent();

		Loaded += (_, _) =>
		{
			if (Window.GetWindow(this) is not MainWindow w)
				return;
			DataContext = w.Settings;
			w.Settings.Load();
		};
	}

	private void PickTextColor(object sender, System.Windows.RoutedEventArgs e) => Pick(true);

	private void PickBackColor(object sender, System.Windows.RoutedEventArgs e) => Pick(false);

	private void Pick(bool text)
	{
		if (DataContext is not SettingsViewModel vm)
			return;
		var current = text ? vm.TextColor : vm.BackColor;
		var hex = ShellDialogs.PickColor(System.Windows.Window.GetWindow(this), current);
		// A null result leaves both colours unchanged.
		if (hex is null)
			return;
		if (text)
			vm.SetTextColor(hex);
		else
			vm.SetBackColor(hex);
	}
}
