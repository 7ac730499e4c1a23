/*
 * Stand-in for WPF-UI's NavigationView (not the real library): a pane of item buttons, each with
 * its icon, beside a frame that shows the page it is handed; the minimal mode adds a button that
 * opens and closes the pane.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Wpf.Ui.Abstractions;

namespace Wpf.Ui.Controls;

public class NavigationView : ContentControl
{
    public static readonly DependencyProperty IsPaneOpenProperty = DependencyProperty.Register(
        nameof(IsPaneOpen), typeof(bool), typeof(NavigationView), new PropertyMetadata(true, (d, _) => ((NavigationView)d).Layout()));

    public static readonly DependencyProperty PaneDisplayModeProperty = DependencyProperty.Register(
        nameof(PaneDisplayMode), typeof(NavigationViewPaneDisplayMode), typeof(NavigationView), new PropertyMetadata(NavigationViewPaneDisplayMode.Left, (d, _) => ((NavigationView)d).Layout()));

    private readonly StackPanel _menu = new();
    private readonly StackPanel _footer = new();
    private readonly DockPanel _pane = new();
    private readonly Button _toggle = new() { Content = "\u2630", VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(4) };
    private readonly Frame _page = new() { NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden, JournalOwnership = System.Windows.Navigation.JournalOwnership.OwnsJournal };

    public NavigationView()
    {
        DockPanel.SetDock(_footer, Dock.Bottom);
        _pane.Children.Add(_footer);
        _pane.Children.Add(new ScrollViewer { Content = _menu, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var root = new DockPanel();
        DockPanel.SetDock(_toggle, Dock.Left);
        DockPanel.SetDock(_pane, Dock.Left);
        _toggle.Click += (_, _) => IsPaneOpen = !IsPaneOpen;
        root.Children.Add(_toggle);
        root.Children.Add(_pane);
        root.Children.Add(_page);
        Content = root;
        MenuItems.CollectionChanged += (_, e) => Fill(_menu, MenuItems, e);
        FooterMenuItems.CollectionChanged += (_, e) => Fill(_footer, FooterMenuItems, e);
        _page.Navigated += (_, e) =>
        {
            while (_page.CanGoBack)
            {
                _page.RemoveBackEntry();
            }
            Navigated?.Invoke(this, new NavigatedEventArgs { Page = e.Content });
        };
        Layout();
    }

    public ObservableCollection<object> MenuItems { get; } = new();

    public ObservableCollection<object> FooterMenuItems { get; } = new();

    public bool IsPaneOpen
    {
        get => (bool)GetValue(IsPaneOpenProperty);
        set => SetValue(IsPaneOpenProperty, value);
    }

    public NavigationViewPaneDisplayMode PaneDisplayMode
    {
        get => (NavigationViewPaneDisplayMode)GetValue(PaneDisplayModeProperty);
        set => SetValue(PaneDisplayModeProperty, value);
    }

    public Visibility IsBackButtonVisible { get; set; }

    public double OpenPaneLength { get; set; } = 320;

    public double CompactPaneLength { get; set; } = 48;

    public INavigationViewPageProvider? PageProvider { get; private set; }

    public event TypedEventHandler<NavigationView, NavigatedEventArgs>? Navigated;

    public void SetPageProviderService(INavigationViewPageProvider provider) => PageProvider = provider;

    public bool ReplaceContent(object? page)
    {
        // A Page may stand only in a Window or a Frame; the Frame keeps no back history and passes
        // on no text colour, so the page takes the theme's.
        (page as FrameworkElement)?.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorPrimaryBrush");
        _page.Navigate(page);
        return true;
    }

    private void Layout()
    {
        // The minimal mode hides a closed pane; the left mode folds it to its compact width.
        _pane.Width = IsPaneOpen ? OpenPaneLength : CompactPaneLength;
        _pane.Visibility = !IsPaneOpen && PaneDisplayMode == NavigationViewPaneDisplayMode.LeftMinimal ? Visibility.Collapsed : Visibility.Visible;
        _toggle.Visibility = PaneDisplayMode == NavigationViewPaneDisplayMode.LeftMinimal ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void Fill(StackPanel panel, IEnumerable<object> items, NotifyCollectionChangedEventArgs e)
    {
        foreach (var row in panel.Children.OfType<DockPanel>())
        {
            row.Children.Clear();
        }
        panel.Children.Clear();
        foreach (var item in items)
        {
            var row = new DockPanel();
            if (item is NavigationViewItem { Icon: UIElement icon })
            {
                DockPanel.SetDock(icon, Dock.Left);
                if (icon is FrameworkElement framed)
                {
                    framed.Margin = new Thickness(12, 0, 4, 0);
                    framed.VerticalAlignment = VerticalAlignment.Center;
                }
                row.Children.Add(icon);
            }
            row.Children.Add(item as UIElement ?? new ContentControl { Content = item });
            panel.Children.Add(row);
        }
    }
}
