/*
 * Stand-in for WPF-UI's controls (not the real library): each is the plain WPF control it
 * extends, with the few members DorroZo sets.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public enum WindowBackdropType { None, Auto, Mica, Acrylic, Tabbed }

public enum SymbolRegular
{
    Empty, Archive24, Cloud32, Code24, Color24, Delete24, Desktop24, Home24, Link28, MapPin24,
    Navigation24, PuzzlePiece24, Settings24, Star44,
}

public delegate void TypedEventHandler<in TSender, in TArgs>(TSender sender, TArgs args);

public class NavigatedEventArgs : RoutedEventArgs
{
    public object? Page { get; init; }
}

public enum NavigationViewPaneDisplayMode { Left, LeftMinimal, LeftFluent, Top, Bottom }

public class FluentWindow : Window
{
    public static readonly DependencyProperty WindowBackdropTypeProperty = DependencyProperty.Register(
        nameof(WindowBackdropType), typeof(WindowBackdropType), typeof(FluentWindow), new PropertyMetadata(WindowBackdropType.None, (d, _) => ((FluentWindow)d).PaintBackdrop()));

    public FluentWindow()
    {
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        PaintBackdrop();
    }

    public WindowBackdropType WindowBackdropType
    {
        get => (WindowBackdropType)GetValue(WindowBackdropTypeProperty);
        set => SetValue(WindowBackdropTypeProperty, value);
    }

    public bool ExtendsContentIntoTitleBar { get; set; }

    /// <summary>A clear background set under a backdrop would show black, as no backdrop material is drawn here: the theme background stands in for it.</summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == BackgroundProperty && WindowBackdropType != WindowBackdropType.None
            && e.NewValue is SolidColorBrush { Color.A: 0 } && e.OldValue is not SolidColorBrush { Color.A: 0 })
        {
            PaintBackdrop();
        }
    }

    /// <summary>No backdrop material here: with a backdrop or none, the window paints the theme background.</summary>
    private void PaintBackdrop() => SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
}

public class TitleBar : ContentControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(null, (d, e) => ((TitleBar)d).Content = e.NewValue));

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
}

public class TextBox : System.Windows.Controls.TextBox
{
}

public class TextBlock : System.Windows.Controls.TextBlock
{
}

public class Button : System.Windows.Controls.Button
{
}

/// <summary>Shows the symbol's name as text; the real icon font is not here.</summary>
public class SymbolIcon : System.Windows.Controls.TextBlock
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon), new PropertyMetadata(SymbolRegular.Empty, (d, e) => ((SymbolIcon)d).Text = Initial((SymbolRegular)e.NewValue)));

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    private static string Initial(SymbolRegular symbol) => symbol == SymbolRegular.Empty ? "" : symbol.ToString()[..1];
}

public class NavigationViewItem : System.Windows.Controls.Button
{
    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive), typeof(bool), typeof(NavigationViewItem), new PropertyMetadata(false, (d, e) => ((NavigationViewItem)d).FontWeight = (bool)e.NewValue ? FontWeights.Bold : FontWeights.Normal));

    public NavigationViewItem()
    {
        HorizontalContentAlignment = HorizontalAlignment.Left;
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        Margin = new Thickness(4, 2, 4, 2);
    }

    public object? Icon { get; set; }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }
}
