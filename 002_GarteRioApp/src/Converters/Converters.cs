/*
 * Value converters that turn view-model values into display values for WPF bindings: a status tag
 * text, a status brush taken from application resources, a cached flag image, a card opacity and
 * an element visibility. Each converts one way only; ConvertBack either returns Binding.DoNothing
 * or throws NotSupportedException. Flag bitmaps are kept in one static dictionary keyed by URL, so
 * every converter instance and thread shares them.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;

namespace GarteRio.App.Converters;

/// <summary>bool → "OK" / "—" text.</summary>
public sealed class BoolToOkTagConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true gives the OK text; false, null and non-bool values all give the dash.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && b ? StringTable.ConvOk() : StringTable.ConvDash();
    /// <summary>
    /// Binding.DoNothing leaves the source property unchanged if a two-way binding ever pushes a
    /// value back.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>DPI checker status → pill brush looked up in the application resources
/// (transparent when no application or resource is available).</summary>
public sealed class DpiUpdateStatusToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var app = Application.Current;
        // With no running Application, for example in a designer or a test host, there are no
        // resources to search, so transparent is returned.
        if (app is null)
            return System.Windows.Media.Brushes.Transparent;

        // A null or non-status value becomes default(DpiUpdateStatus) and goes through the switch
        // like any other value; values without their own arm use the unknown-pill key.
        var status = value is DpiUpdateStatus st ? st : default;
        var key = status switch
        {
            DpiUpdateStatus.UpToDate => StringTable.DpiPillUpToDateKey(),
            DpiUpdateStatus.UpdateAvailable => StringTable.DpiPillUpdateAvailableKey(),
            DpiUpdateStatus.Error => StringTable.DpiPillNoLinkKey(),
            _ => StringTable.DpiPillUnknownKey(),
        };

        // TryFindResource returns null for a missing key, and `as` turns a non-brush resource into
        // null, so both cases end as transparent.
        return app.TryFindResource(key) as System.Windows.Media.Brush
               ?? System.Windows.Media.Brushes.Transparent;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Country → flag BitmapImage for the status bar (null hides the Image).</summary>
public sealed class CountryFlagImageConverter : IValueConverter
{
    /// <summary>
    /// Keys compare case-insensitively, so URLs that differ only in letter case share one bitmap.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapImage> Cache = new(StringComparer.OrdinalIgnoreCase);

    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-string value reaches the helper as null; a null or blank URL returns null, which
        // hides the Image.
        var url = CountryFlagHelper.GetFlagImageUrl(value as string);
        if (string.IsNullOrWhiteSpace(url))
            return null;
        try
        {
            // Under a race GetOrAdd may run the factory twice, but only one bitmap is stored and
            // returned to every caller.
            return Cache.GetOrAdd(url, static u =>
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(u, UriKind.Absolute);
                // OnLoad caching plus Freeze lets one frozen bitmap be shared across threads and
                // bindings; IgnoreImageCache skips WPF's own URI image cache.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            });
        }
        catch
        {
            // A relative or malformed URL makes the Uri constructor throw; the bitmap is not
            // stored then, so a later call tries again.
            return null;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Busy → reduced opacity on a card.</summary>
public sealed class BusyOpacityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true dims the card to 0.55; any other value keeps full opacity.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? 0.55 : 1.0;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Shows an element when a view-model enum equals <c>ConverterParameter</c>.
/// </summary>
public sealed class EnumToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Both sides are compared as text with case-sensitive ordinal equality, so a XAML string
        // parameter can match an enum: value SimpleMode.Vpn with parameter "Vpn" gives Visible. A
        // null on either side gives Collapsed.
        if (value is not null && parameter is not null
            && value.ToString() == parameter.ToString())
            return Visibility.Visible;
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
