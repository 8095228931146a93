/*
 * Holds one onboarding page's title, text and symbol, plus brushes built from a color string and
 * an observable flag marking the current page. Both brushes are frozen at construction, and the
 * tint uses the same color at 15% opacity.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Wpf.Ui.Controls;

namespace GarteRio.App.ViewModels;

public sealed partial class OnboardingPage(string title, string text, SymbolRegular symbol, string color) : ObservableObject
{
    public string Title { get; } = title;
    public string Text { get; } = text;
    public SymbolRegular Symbol { get; } = symbol;
    public Brush Accent { get; } = AsFrozen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)));
    public Brush Tint { get; } = AsFrozen(new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)) { Opacity = .15 });
    [ObservableProperty]
    private bool isCurrent;

    public bool IsPhone { get; init; }

    /// <summary>
    /// A frozen WPF brush cannot be modified and can be shared across threads.
    /// </summary>
    private static Brush AsFrozen(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
