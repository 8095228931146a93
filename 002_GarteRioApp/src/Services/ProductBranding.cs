namespace GarteRio.App.Services;

/// <summary>
/// The product name: the app's folder under %APPDATA%, and its name in temp files and the
/// User-Agent. The installer's ProductName is the same.
/// </summary>
public static class ProductBranding
{
    public const string ProductName = "GarteRio";
    public const string AppName = ProductName;
    public const string ServiceName = ProductName;
}

/// <summary>Another name for the product folder.</summary>
public static class AlsatroBranding
{
    public const string FolderName = ProductBranding.ProductName;
}

/// <summary>Another name for the product folder.</summary>
public static class AlsatroAppPaths
{
    public const string RootFolderName = ProductBranding.ProductName;
}
