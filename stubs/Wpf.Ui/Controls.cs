// Stand-in for the WPF-UI package (namespace Wpf.Ui), which the package registry here does not serve.
// It holds only the types and members the app calls: plain WPF underneath, no Fluent styling.
using System.Windows;

namespace Wpf.Ui.Controls
{
    public enum SymbolRegular
    {
    }

    public enum WindowBackdropType
    {
        None,
        Auto,
        Mica,
        Acrylic,
        Tabbed
    }

    public class TextBlock : System.Windows.Controls.TextBlock
    {
    }

    /// <summary>A plain window that keeps the backdrop it is given (the real one asks DWM for it).</summary>
    public class FluentWindow : Window
    {
        public static readonly DependencyProperty WindowBackdropTypeProperty = DependencyProperty.Register(
            nameof(WindowBackdropType), typeof(WindowBackdropType), typeof(FluentWindow),
            new PropertyMetadata(WindowBackdropType.None));

        public WindowBackdropType WindowBackdropType
        {
            get => (WindowBackdropType)GetValue(WindowBackdropTypeProperty);
            set => SetValue(WindowBackdropTypeProperty, value);
        }
    }
}

namespace Wpf.Ui.Appearance
{
    using System.Windows.Media;
    using Wpf.Ui.Controls;

    public enum ApplicationTheme
    {
        Unknown,
        Dark,
        Light,
        HighContrast
    }

    /// <summary>There are no theme dictionaries to swap in this stand-in: the app's XAML is plain WPF.</summary>
    public static class ApplicationThemeManager
    {
        public static void Apply(ApplicationTheme applicationTheme, WindowBackdropType backgroundEffect = WindowBackdropType.Mica, bool updateAccent = true)
        {
        }
    }

    /// <summary>Puts the accent colour into the application's resources as a brush under "AccentBrush".</summary>
    public static class ApplicationAccentColorManager
    {
        public static void Apply(Color systemAccent, ApplicationTheme applicationTheme = ApplicationTheme.Light, bool systemGlassColor = false)
        {
            if (Application.Current != null)
            {
                Application.Current.Resources["AccentBrush"] = new SolidColorBrush(systemAccent);
            }
        }
    }
}
