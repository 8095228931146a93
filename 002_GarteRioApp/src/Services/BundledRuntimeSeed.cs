namespace GarteRio.App.Services;

/// <summary>
/// Runtime components shipped in the install folder, &lt;install&gt;\Assets\runtime\&lt;component&gt;
/// (the tree InstallerEngine.SeedRuntimeBundles reads), so a first start needs no download.
/// </summary>
public static class BundledRuntimeSeed
{
    /// <summary>A file in a bundled component holding the release tag of that copy.</summary>
    private const string TagFileName = "tag.txt";

    public static string? GetBundleRoot()
    {
        var root = Path.Combine(AppContext.BaseDirectory, RuntimePaths.AssetsFolderName, RuntimePaths.RuntimeSubFolderName);
        return Directory.Exists(root) ? root : null;
    }

    public static string? GetComponentBundlePath(string component)
    {
        var root = GetBundleRoot();
        if (root is null)
            return null;

        var path = Path.Combine(root, component);
        return Directory.Exists(path) ? path : null;
    }

    public static string? GetBundledTag(string component)
    {
        var path = GetComponentBundlePath(component);
        if (path is null)
            return null;

        var file = Path.Combine(path, TagFileName);
        return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
    }

    /// <summary>
    /// Copies the bundled component into targetRoot unless isComplete already holds, and returns
    /// whether it holds afterwards. With keepExisting, files already in the target are kept (user
    /// edits to list files); otherwise the bundled files replace them.
    /// </summary>
    public static bool TrySeed(string component, string targetRoot, Func<bool> isComplete, bool keepExisting)
    {
        if (isComplete())
            return true;

        var source = GetComponentBundlePath(component);
        if (source is null || !TryCopy(source, targetRoot, overwrite: !keepExisting))
            return false;

        return isComplete();
    }

    /// <summary>Copies every bundled file over the target; files only the target has stay.</summary>
    public static void TryMergeSeed(string component, string targetRoot)
    {
        var source = GetComponentBundlePath(component);
        if (source is not null)
            TryCopy(source, targetRoot, overwrite: true);
    }

    private static bool TryCopy(string source, string target, bool overwrite)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                var destination = Path.Combine(target, Path.GetRelativePath(source, file));
                if (!overwrite && File.Exists(destination))
                    continue;

                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(file, destination, overwrite);
            }

            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppSessionLog.Instance.Warn("Runtime", $"Не удалось скопировать {source} в {target}: {ex.Message}");
            return false;
        }
    }
}
