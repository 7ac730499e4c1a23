/*
 * Treats any scale below 1 as 1. The child is measured and arranged at the viewport size divided
 * by the scale, and a render transform from the top-left corner enlarges it back to the viewport.
 * A size change in the parent triggers a new measure, because the viewport is read from the parent
 * and not only from what layout offers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorroZo;

/// <summary>
/// Lays its child out in the space it would have at the smaller size, then scales it up to fill
/// the viewport, so a larger text size shows the same layout bigger.
/// </summary>
public class ZoomPresenter : Decorator
{
    /// <summary>
    /// Both flags make a new Scale rerun measure and arrange.
    /// </summary>
    public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
        nameof(Scale), typeof(double), typeof(ZoomPresenter),
        new FrameworkPropertyMetadata(1.0,
            FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    private FrameworkElement? _watchedParent;

    public ZoomPresenter()
    {
        Loaded += (_, _) =>
        {
            if (_watchedParent != null)
                _watchedParent.SizeChanged -= OnParentSizeChanged;
            _watchedParent = Parent as FrameworkElement;
            if (_watchedParent != null)
                _watchedParent.SizeChanged += OnParentSizeChanged;
        };
        Unloaded += (_, _) =>
        {
            if (_watchedParent != null)
                _watchedParent.SizeChanged -= OnParentSizeChanged;
            _watchedParent = null;
        };
    }

    private void OnParentSizeChanged(object sender, SizeChangedEventArgs e) => InvalidateMeasure();

    public double Scale
    {
        get => (double)GetValue(ScaleProperty);
        set => SetValue(ScaleProperty, value);
    }

    protected override Size MeasureOverride(Size available)
    {
        var scale = Math.Max(1.0, Scale);
        var viewport = Viewport(available);
        // With a 1200 by 800 viewport and a scale of 1.5, the child lays out in 800 by about 533.
        // Returning the viewport, not the child's size, makes the presenter fill it.
        Child?.Measure(new Size(Math.Max(1.0, viewport.Width / scale),
            Math.Max(1.0, viewport.Height / scale)));
        return viewport;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var scale = Math.Max(1.0, Scale);
        if (Child != null)
        {
            Child.Arrange(new Rect(0, 0, Math.Max(1.0, finalSize.Width / scale),
                Math.Max(1.0, finalSize.Height / scale)));
            Child.RenderTransformOrigin = new Point(0, 0);
            Child.RenderTransform = scale <= 1.001 ? Transform.Identity : new ScaleTransform(scale, scale);
        }
        return finalSize;
    }

    /// <summary>The space to fill: the scroll viewer around it, the space offered, or the window.</summary>
    private Size Viewport(Size available)
    {
        // Inside a ScrollViewer the offered size is infinite, so the scroller's own size is used
        // once it has one.
        if (Parent is ScrollViewer scroller && scroller.ActualWidth > 1 && scroller.ActualHeight > 1)
            return new Size(scroller.ActualWidth, scroller.ActualHeight);
        if (!double.IsInfinity(available.Width) && !double.IsInfinity(available.Height)
            && available.Width > 1 && available.Height > 1)
            return available;
        var window = Window.GetWindow(this);
        if (window != null && window.ActualWidth > 1 && window.ActualHeight > 1)
            return new Size(Math.Max(1.0, window.ActualWidth - 16), Math.Max(1.0, window.ActualHeight - 16));
        return new Size(960, 640);
    }
}
