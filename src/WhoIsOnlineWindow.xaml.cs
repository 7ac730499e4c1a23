/*
 * Modal window for the online-player list; its code only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace DorroZo;

public partial class WhoIsOnlineWindow : FluentWindow
{
	public WhoIsOnlineWindow()
	{
		InitializeComponent();
	}
}
