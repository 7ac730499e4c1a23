/*
 * Keeps one text scale for the whole app and applies it in two ways. Windows get it through the
 * first ZoomPresenter in their visual tree. The content of popups, tooltips and context menus gets
 * it as a layout transform. Install hooks Loaded for every element, so it must run before windows
 * load. ApplyAll changes the scale and reapplies it to every open window and to every popup that
 * is still alive.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace DorroZo;

/// <summary>Scales every window, and the popups they open, to the chosen text size.</summary>
internal static class UiFont
{
    /// <summary>
    /// Weak references let closed popups be collected, and ApplyAll prunes the dead entries.
    /// </summary>
    private static readonly List<WeakReference<FrameworkElement>> Popups = new();

    /// <summary>The scale in use now.</summary>
    public static double Current { get; private set; } = 1.0;

    /// <summary>Hooks every element as it loads, so new windows and popups pick up the scale.</summary>
    public static void Install()
    {
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnLoaded));
    }

    /// <summary>Sets the nearest offered scale and applies it to everything open.</summary>
    public static void ApplyAll(double scale)
    {
        // The scale is first snapped to an offered size, so 1.3 becomes 1.25.
        Current = FontChoice.Closest(scale).Scale;
        if (Application.Current is null) return;
        foreach (Window window in Application.Current.Windows)
            ApplyOne(window, Current);
        // Walking backwards keeps the indexes valid while dead entries are removed.
        for (var i = Popups.Count - 1; i >= 0; i--)
        {
            if (!Popups[i].TryGetTarget(out var element))
                Popups.RemoveAt(i);
            else
                element.LayoutTransform = TransformFor(Current);
        }
        // The refit is queued at Loaded priority, so it runs after the layout work the new scale
        // causes.
        if (Application.Current.MainWindow is MainWindow main)
            main.Dispatcher.BeginInvoke(new Action(main.RefitHome), DispatcherPriority.Loaded);
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender != e.OriginalSource) return;
        if (sender is Window window)
        {
            ApplyOne(window, Current);
            return;
        }
        if (sender is not FrameworkElement element) return;
        var parent = element.Parent;
        // Only content whose logical parent is a popup, tooltip or context menu is scaled here;
        // other elements are left to their window's ZoomPresenter.
        if (parent is not (Popup or ToolTip or ContextMenu)) return;
        element.LayoutTransform = TransformFor(Current);
        Popups.Add(new WeakReference<FrameworkElement>(element));
    }

    private static void ApplyOne(Window window, double scale)
    {
        var zoom = FindZoom(window);
        if (zoom != null) zoom.Scale = scale;
        if (window is MainWindow main) main.PlaceTitle();
    }

    private static ZoomPresenter? FindZoom(DependencyObject root)
    {
        if (root is ZoomPresenter zoom) return zoom;
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var found = FindZoom(VisualTreeHelper.GetChild(root, i));
            if (found != null) return found;
        }
        return null;
    }

    private static Transform TransformFor(double scale) =>
        Math.Abs(scale - 1.0) < 0.01 ? Transform.Identity : new ScaleTransform(scale, scale);
}
