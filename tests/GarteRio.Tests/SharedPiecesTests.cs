using System.Runtime.CompilerServices;
using GarteRio.App.Models;
using GarteRio.App.Services;
using Xunit;

namespace GarteRio.Tests;

/// <summary>
/// The session log singleton and the settings file are process-wide, so these tests share them.
/// </summary>
public class SharedPiecesTests
{
    /// <summary>
    /// The app keeps its files in the user's app-data folder; on Linux that folder is
    /// XDG_CONFIG_HOME, so the tests point it at a fresh temp folder before any test runs.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTempAppData()
        => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
            Directory.CreateTempSubdirectory("garterio-appdata-").FullName);

    /// <summary>
    /// Resolved on each use, after the module initializer has set XDG_CONFIG_HOME.
    /// </summary>
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductBranding.ProductName, "settings.json");

    [Fact]
    public async Task SessionLogKeepsAndExportsWhatIsLogged()
    {
        var log = AppSessionLog.Instance;
        // The log is a singleton that other tests also write to, so a unique marker identifies
        // this test's lines.
        var marker = Guid.NewGuid().ToString("N");
        log.Info("Test", "info " + marker);
        log.AppendExternal("engine", "out " + marker);

        Assert.Contains("info " + marker, log.GetText());
        Assert.Contains("out " + marker, log.GetText());
        // Only the Info line is checked in the session file. The external line is checked in
        // memory and in the export.
        Assert.Contains("info " + marker, File.ReadAllText(log.SessionFilePath));
        var exported = File.ReadAllText(await log.ExportCopyAsync());
        Assert.Contains("info " + marker, exported);
        Assert.Contains("out " + marker, exported);
    }

    [Fact]
    public async Task SavedSettingsAreLoadedBack()
    {
        var settings = new AppSettings
        {
            ProxyEnabled = true,
            VpnMode = VpnMode.Tun,
            TelegramMtprotoPort = 2443,
            ProxySubscriptionUrls = ["https://sub.example/a"],
            LastBenchmarkUtc = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc),
        };
        await new AppSettingsStore().SaveAsync(settings);

        // A separate store instance, so the values must come back from the file rather than from
        // memory.
        var loaded = await new AppSettingsStore().LoadAsync();

        Assert.True(loaded.ProxyEnabled);
        Assert.Equal(VpnMode.Tun, loaded.VpnMode);
        Assert.Equal(2443, loaded.TelegramMtprotoPort);
        Assert.Equal(["https://sub.example/a"], loaded.ProxySubscriptionUrls);
        Assert.Equal(settings.LastBenchmarkUtc, loaded.LastBenchmarkUtc);
    }

    [Fact]
    public async Task BrokenSettingsFileLoadsAsDefaults()
    {
        // The folder may not exist yet if no save has run.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Truncated JSON, which cannot be parsed.
        await File.WriteAllTextAsync(SettingsPath, "{\"ProxyEnabled\": tru");

        var loaded = await new AppSettingsStore().LoadAsync();

        Assert.False(loaded.ProxyEnabled);
        Assert.Equal(VpnMode.SystemProxy, loaded.VpnMode);
    }

    /// <summary>
    /// A component bundled the way the installer lays it out, &lt;install&gt;\Assets\runtime\&lt;component&gt;,
    /// the install folder being the program's own folder; deleted again on dispose.
    /// </summary>
    private sealed class BundledComponent : IDisposable
    {
        public string Name { get; } = "test-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Under the test output folder, where the installer layout puts bundled components;
        /// Dispose removes it.
        /// </summary>
        public string Folder => Path.Combine(AppContext.BaseDirectory, "Assets", "runtime", Name);

        public BundledComponent(string tag)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "bin"));
            File.WriteAllText(Path.Combine(Folder, "bin", "engine.exe"), "bundled");
            // The tag is written with a trailing newline, and GetBundledTag must return it without
            // one.
            File.WriteAllText(Path.Combine(Folder, "tag.txt"), tag + "\n");
        }

        public void Dispose() => Directory.Delete(Folder, recursive: true);
    }

    [Fact]
    public void BundledComponentIsSeededOnceWithItsTag()
    {
        using var bundle = new BundledComponent("v1.2.3");
        var target = Directory.CreateTempSubdirectory().FullName;
        var exe = Path.Combine(target, "bin", "engine.exe");
        // The target counts as complete once the engine file exists.
        bool IsComplete() => File.Exists(exe);

        Assert.True(BundledRuntimeSeed.TrySeed(bundle.Name, target, IsComplete, false));
        Assert.Equal("bundled", File.ReadAllText(exe));
        Assert.Equal("v1.2.3", BundledRuntimeSeed.GetBundledTag(bundle.Name));

        // A complete target is left alone: an update of the target survives the next seed.
        File.WriteAllText(exe, "updated");
        Assert.True(BundledRuntimeSeed.TrySeed(bundle.Name, target, IsComplete, false));
        Assert.Equal("updated", File.ReadAllText(exe));
    }

    [Fact]
    public void SeedingIntoAnExistingFolderKeepsItsFiles()
    {
        using var bundle = new BundledComponent("v1");
        File.WriteAllText(Path.Combine(bundle.Folder, "list.txt"), "bundled list");
        var target = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(target, "list.txt"), "user list");

        // The target folder already exists and holds a user file that the bundle also has. Seeding
        // must not overwrite it.
        Assert.True(BundledRuntimeSeed.TrySeed(bundle.Name, target, () => File.Exists(Path.Combine(target, "bin", "engine.exe")), true));

        Assert.Equal("user list", File.ReadAllText(Path.Combine(target, "list.txt")));
    }
}
