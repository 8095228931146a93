using System.Globalization;
using System.Windows.Media;
using GarteRio.App.Converters;
using GarteRio.App.Models;

namespace GarteRio.App.Services;

/// <summary>Fills a server row's flag image from its country code, through the shared flag cache.</summary>
public static class CountryFlagImageService
{
    private static readonly CountryFlagImageConverter Converter = new();

    public static void LoadInto(ProxyProfileItem item) =>
        item.FlagImage = Converter.Convert(item.CountryCode, typeof(ImageSource), null!, CultureInfo.InvariantCulture) as ImageSource ?? item.FlagImage;
}
