namespace GarteRio.App.Services;

/// <summary>
/// Defaults of the share-link parsers and the file layout of the system-proxy sing-box run
/// (VlessProxyService).
/// </summary>
public static class AppConstants
{
    /// <summary>A link without type= is plain TCP.</summary>
    public const string VlessDefaultTransport = "tcp";

    /// <summary>A link without security= has none.</summary>
    public const string VlessDefaultSecurity = "none";

    /// <summary>The uTLS fingerprint the config builders fall back to.</summary>
    public const string VlessDefaultFingerprint = "chrome";

    public const string V2RayRuntimeFolderName = "v2ray";
    public const string SingBoxConfigFileName = "config.json";
    public const string SingBoxLogFileName = "sing-box.log";
}
