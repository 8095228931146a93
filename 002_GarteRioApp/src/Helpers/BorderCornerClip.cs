/*
 * Adds an attached property that, when set true on a Border, clips its content to a rounded
 * rectangle matching its size and corner radius. The clip is recomputed on Loaded and SizeChanged,
 * and setting the property false removes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GarteRio.App.Helpers;

public static class BorderCornerClip
{
    public static readonly DependencyProperty EnableProperty =
        DependencyProperty.RegisterAttached(
            "Enable",
            typeof(bool),
            typeof(BorderCornerClip),
            new PropertyMetadata(false, HandleEnableChanged));

    public static void SetEnable(DependencyObject element, bool value)
    {
        element.SetValue(EnableProperty, value);
    }

    public static bool GetEnable(DependencyObject element)
    {
        return (bool)element.GetValue(EnableProperty);
    }

    private static void HandleEnableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Border border)
        {
            return;
        }

        // Removing the handlers first means turning the property on again does not attach them
        // twice; removing a handler that was never added does nothing.
        border.SizeChanged -= ApplyClip;
        border.Loaded -= ApplyClip;

        if (e.NewValue is bool enabled && enabled)
        {
            border.ClipToBounds = true;
            border.SizeChanged += ApplyClip;
            border.Loaded += ApplyClip;
            ApplyClip(border);
        }
        else
        {
            border.Clip = null;
        }
    }

    private static void ApplyClip(object sender, RoutedEventArgs e)
    {
        if (sender is Border border)
        {
            ApplyClip(border);
        }
    }

    private static void ApplyClip(object sender, System.Windows.SizeChangedEventArgs e)
    {
        if (sender is Border border)
        {
            ApplyClip(border);
        }
    }

    private static void ApplyClip(Border border)
    {
        // The size is zero before layout, so no clip is set until Loaded or SizeChanged supplies a
        // real size.
        if (border.ActualWidth <= 0 || border.ActualHeight <= 0)
        {
            return;
        }

        var radius = border.CornerRadius;
        // RectangleGeometry takes one radius for all corners, so the largest corner wins: radii 4,
        // 8, 0 and 0 give a clip rounded by 8 on every corner.
        var uniformRadius = System.Math.Max(
            System.Math.Max(radius.TopLeft, radius.TopRight),
            System.Math.Max(radius.BottomLeft, radius.BottomRight));

        var geometry = new RectangleGeometry(
            new Rect(0, 0, border.ActualWidth, border.ActualHeight),
            uniformRadius,
            uniformRadius);
        geometry.Freeze();
        border.Clip = geometry;
    }
}
