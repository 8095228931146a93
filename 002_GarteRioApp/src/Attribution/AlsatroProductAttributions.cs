using GarteRio.App.Services;

namespace GarteRio.App.Attribution;

/// <summary>The brand the app presents itself under.</summary>
public static class AlsatroProductAttributions
{
    public static string ActiveBrand => ProductBranding.ProductName;
}
