/*
 * Attached properties that give an element a fade-and-rise entrance each time it becomes visible.
 * Setting Appear to true subscribes the element to IsVisibleChanged, and each change to visible
 * calls Play. Play holds the element transparent and 14 units lower for Delay milliseconds, then
 * eases both opacity and offset to their final values over 320 ms. Play is public and can also be
 * called directly.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GarteRio.Text;

namespace GarteRio.App.Helpers;

public static class Motion
{
    public static readonly DependencyProperty AppearProperty = DependencyProperty.RegisterAttached(
        StringTable.MotionAttachedAppear(), typeof(bool), typeof(Motion), new PropertyMetadata(false, OnAppearChanged));

    public static readonly DependencyProperty DelayProperty = DependencyProperty.RegisterAttached(
        StringTable.MotionAttachedDelay(), typeof(int), typeof(Motion), new PropertyMetadata(0));

    public static void SetAppear(DependencyObject d, bool v) => d.SetValue(AppearProperty, v);
    public static bool GetAppear(DependencyObject d) => (bool)d.GetValue(AppearProperty);

    public static void SetDelay(DependencyObject d, int v) => d.SetValue(DelayProperty, v);
    public static int GetDelay(DependencyObject d) => (int)d.GetValue(DelayProperty);

    private static readonly IEasingFunction Ease;

    static Motion()
    {
        // A frozen easing function is read-only, so this single instance can be shared by every
        // animation this class creates.
        Ease = (IEasingFunction)new CubicEase { EasingMode = EasingMode.EaseOut }.GetAsFrozen();
    }

    private static void OnAppearChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement el) return;
        // Removing the handler first means toggling Appear on and off any number of times leaves
        // at most one subscription. Because the handler is static, `-=` matches it exactly.
        el.IsVisibleChanged -= AppearOnVisibleChanged;
        if (e.NewValue is true)
        {
            el.IsVisibleChanged += AppearOnVisibleChanged;
        }
    }

    private static void AppearOnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true && sender is UIElement el)
            Play(el);
    }

    public static void Play(UIElement el)
    {
        // A missing, different or frozen transform is replaced, because a frozen transform cannot
        // be animated. This discards any other RenderTransform the element had, such as a scale.
        if (el.RenderTransform is not TranslateTransform tt || tt.IsFrozen)
        {
            tt = new TranslateTransform();
            el.RenderTransform = tt;
        }
        var delay = GetDelay(el);
        // With Delay 100 the values hold until 100 ms and reach their final values at 420 ms; with
        // Delay 0 the ease runs from 0 to 320 ms.
        var keyStart = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay));
        var keyEnd = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay + 320));

        el.BeginAnimation(UIElement.OpacityProperty, MakeAnim(0, 1, keyStart, keyEnd));
        tt.BeginAnimation(TranslateTransform.YProperty, MakeAnim(14, 0, keyStart, keyEnd));
    }

    private static DoubleAnimationUsingKeyFrames MakeAnim(double from, double to,
        KeyTime keyStart, KeyTime keyEnd)
    {
        // HoldEnd keeps the final values after the animation ends; they then override the
        // element's local Opacity and Y until the animation is replaced.
        var anim = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.HoldEnd };
        anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // Two discrete frames hold the starting value from time zero until keyStart, so the
        // element stays hidden during the delay instead of easing across it.
        anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, keyStart));
        anim.KeyFrames.Add(new EasingDoubleKeyFrame(to, keyEnd, Ease));
        return anim;
    }
}
