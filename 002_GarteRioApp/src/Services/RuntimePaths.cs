namespace GarteRio.App.Services;

/// <summary>
/// Where the installer puts the bundled runtimes in the install folder:
/// &lt;install&gt;\Assets\runtime\&lt;component&gt; (InstallerEngine.SeedRuntimeBundles).
/// </summary>
public static class RuntimePaths
{
    public const string AssetsFolderName = "Assets";
    public const string RuntimeSubFolderName = "runtime";
}
