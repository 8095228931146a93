using System.Collections.ObjectModel;
using System.Net;
using System.Text.RegularExpressions;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.App.Utilities;
using GarteRio.Text;
using Xunit;

namespace GarteRio.Tests;

/// <summary>
/// DPI bypass: profiles and winws arguments, the launch, the preparer with its lists and patches, the
/// game filter, the benchmark with its pick, the service checks and the user targets. Bundles are laid
/// out in temp folders; winws is a shell script that records its arguments; web targets are on loopback.
/// </summary>
public sealed class DpiTests : IDisposable
{
    /// <summary>A profile in the bundle's form: one start line with caret continuations.</summary>
    private const string Profile = """
        @echo off
        chcp 65001 > nul
        cd /d "%~dp0"
        set "BIN=%~dp0bin\"
        set "LISTS=%~dp0lists\"
        cd /d %BIN%

        start "zapret: %~n0" /min "%BIN%winws.exe" --wf-tcp=80,443,%GameFilterTCP% --wf-udp=443,50000-50100,%GameFilterUDP% ^
        --filter-udp=443 --hostlist="%LISTS%list-general.txt" --dpi-desync=fake --dpi-desync-fake-quic="%BIN%quic_initial_www_google_com.bin" --new ^
        --filter-udp=50000-50100 --filter-l7=discord,stun --hostlist="%LISTS%list-discord-voice.txt" --new ^
        --filter-tcp=443 --hostlist="%LISTS%list-general.txt" --dpi-desync=multisplit

        """;

    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets a separate folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "garterio-dpi-" + Guid.NewGuid().ToString("N"));

    public DpiTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "bin"));
        Directory.CreateDirectory(Path.Combine(_root, "lists"));
    }

    public void Dispose()
    {
        DpiHiddenLauncher.StopAll();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Both carry a trailing backslash because the profile's LISTS and BIN values end in one and
    /// file names follow them with no separator.
    /// </summary>
    private string Lists => Path.Combine(_root, "lists") + "\\";
    private string Bin => Path.Combine(_root, "bin") + "\\";

    private void WriteProfile(string name, string text) => File.WriteAllText(Path.Combine(_root, name), text);

    /// <summary>A winws stand-in: writes its arguments to bin/current.txt, then keeps running.</summary>
    private void WriteWinwsStandIn()
    {
        var exe = Path.Combine(_root, "bin", "winws.exe");
        // The arguments are written one per line to a temporary file and then moved into place, so
        // a reader never sees a half-written current.txt. exec sleep 60 keeps the process alive as
        // a running engine.
        File.WriteAllText(exe,
            "#!/bin/sh\nd=\"$(dirname \"$0\")\"\nprintf '%s\\n' \"$@\" > \"$d/args.tmp\" && mv \"$d/args.tmp\" \"$d/current.txt\"\nexec sleep 60\n");
        // File.SetUnixFileMode is not supported on Windows, so tests that call this need a
        // Unix-like host.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    [Fact]
    public void ProfileStartLine_GivesWinwsArguments_WithListsBinAndPortsExpanded()
    {
        // Lines after the start line are not arguments.
        WriteProfile("general.bat", Profile + "exit /b\n");

        // Expected: caret continuations joined, quotes removed, LISTS and BIN expanded, both game
        // filter variables turned into TcpPorts.HttpHttps while the filter is off, and nothing
        // before the winws path or after the start line kept.
        var args = DpiBatProfileParser.ParseWinwsArgs(_root, "general.bat");

        Assert.Equal(
            [
                "--wf-tcp=80,443," + TcpPorts.HttpHttps, "--wf-udp=443,50000-50100," + TcpPorts.HttpHttps,
                "--filter-udp=443", "--hostlist=" + Lists + "list-general.txt", "--dpi-desync=fake",
                "--dpi-desync-fake-quic=" + Bin + "quic_initial_www_google_com.bin", "--new",
                "--filter-udp=50000-50100", "--filter-l7=discord,stun", "--hostlist=" + Lists + "list-discord-voice.txt", "--new",
                "--filter-tcp=443", "--hostlist=" + Lists + "list-general.txt", "--dpi-desync=multisplit",
            ],
            args);
    }

    [Fact]
    public void VariantList_ShowsTheProfilesInNumberOrder_AndKeepsRowsOfTheSameProfiles()
    {
        // service.bat is written as well but must not appear in the list, and ALT2 must sort
        // before ALT10 by number.
        foreach (var name in new[] { "general.bat", "general (ALT10).bat", "general (ALT2).bat", "service.bat" })
            WriteProfile(name, Profile);
        var ranks = new ObservableCollection<ZapretConfigRankItem>();

        DpiVariantListHelper.PopulateFromEngine(_root, ranks, forceReload: true);
        ranks[0].HttpOk = 5;
        // Without a forced reload the existing rows are kept, so the HttpOk value set on the first
        // row survives.
        DpiVariantListHelper.PopulateFromEngine(_root, ranks, forceReload: false);

        Assert.Equal(["general (ALT2).bat", "general (ALT10).bat", "general.bat"], ranks.Select(r => r.FileName));
        Assert.Equal(DpiVariantListHelper.FormatVariantLabel("general (ALT10).bat", 1), ranks[1].DisplayName);
        Assert.Equal(5, ranks[0].HttpOk);
    }

    [Fact]
    public async Task StartedProfile_RunsWinwsWithItsArguments_UntilStopped()
    {
        WriteProfile("general.bat", Profile);
        WriteWinwsStandIn();

        DpiHiddenLauncher.StartBat(_root, "general.bat");
        // Waits up to 5000 ms for winws to show up as running.
        await DpiHiddenLauncher.WaitForWinwsAsync(5000, CancellationToken.None);
        Assert.True(DpiHiddenLauncher.IsEngineRunning());
        // WaitForFileAsync returns quietly after about five seconds even if the file is missing;
        // ReadAllLines would then throw.
        await WaitForFileAsync(Path.Combine(_root, "bin", "current.txt"));
        // The recorded arguments must equal the parser's output, so the launcher passes them
        // unchanged.
        Assert.Equal(DpiBatProfileParser.ParseWinwsArgs(_root, "general.bat"),
            File.ReadAllLines(Path.Combine(_root, "bin", "current.txt")));

        await DpiHiddenLauncher.StopAllAsync(CancellationToken.None);
        Assert.False(DpiHiddenLauncher.IsEngineRunning());
    }

    [Fact]
    public void GameFilter_OnWidensThePortsOfTheNextStart_OffRestoresThem()
    {
        WriteProfile("general.bat", Profile);

        // Each parse reads the profile's state at that moment: with the filter on, the game port
        // lists are appended; after turning it off, the HttpHttps ports come back.
        DpiGameFilterService.Apply(_root, true);
        var on = DpiBatProfileParser.ParseWinwsArgs(_root, "general.bat");
        DpiGameFilterService.Apply(_root, false);
        var off = DpiBatProfileParser.ParseWinwsArgs(_root, "general.bat");

        Assert.Contains("--wf-tcp=80,443," + DpiGameFilterResolver.GameTcpPorts, on);
        Assert.Contains("--wf-udp=443,50000-50100," + DpiGameFilterResolver.GameUdpPorts, on);
        Assert.Contains("--wf-tcp=80,443," + TcpPorts.HttpHttps, off);
        Assert.False(DpiGameFilterService.IsEnabled(_root));
    }

    [Fact]
    public void Preparer_FillsTheListsAndPatchesTheProfiles()
    {
        WriteProfile("general.bat", Profile);
        // Seeded with a comment, a CIDR range and a host name; after preparation only the first
        // two lines may remain.
        File.WriteAllLines(Path.Combine(_root, "lists", "ipset-all.txt"), ["# ipset", "1.2.3.0/24", "old.example.org"]);

        DpiEnvironmentPreparer.EnsureReady(_root);

        string[] ListLines(string name) => File.ReadAllLines(Path.Combine(_root, "lists", name));
        Assert.Contains("discord.com", ListLines("dpi-discord-domains.txt"));
        Assert.Contains("youtube.com", ListLines("list-google.txt"));
        Assert.Contains("roblox.com", ListLines("list-roblox.txt"));
        Assert.Contains("192.168.0.0/16", ListLines(FilesPaths.IpsetExcludeUser));
        Assert.Equal(["# ipset", "1.2.3.0/24"], ListLines(FilesPaths.IpsetAll));
        Assert.True(File.Exists(Path.Combine(_root, "lists", FilesPaths.IpsetGames)));
        // The preparer leaves a marker file in utils as well as patching the profile.
        Assert.True(File.Exists(Path.Combine(_root, "utils", "discord_voice_wide.enabled")));
        var args = DpiBatProfileParser.ParseWinwsArgs(_root, "general.bat");
        // The voice UDP range is widened to 50000-65535 and the fake QUIC payload is switched to a
        // different file in bin.
        Assert.Contains("--wf-udp=443,50000-65535," + TcpPorts.HttpHttps, args);
        Assert.Contains("--dpi-desync-fake-quic=" + Bin + "quic_initial_dbankcloud_ru.bin", args);
    }

    [Fact]
    public void Preparer_RunTwice_KeepsUserLinesAndChangesNothingMore()
    {
        WriteProfile("general.bat", Profile);
        // A set ARGS profile with CRLF line ends and a caret continuation, so the second run also
        // meets that form of profile.
        WriteProfile("service.bat", "set ARGS=--wf-tcp=80 --filter-udp=443 ^\r\n--foo\r\n");
        File.WriteAllLines(Path.Combine(_root, "lists", "dpi-discord-domains.txt"), ["my.discord.example"]);

        DpiEnvironmentPreparer.EnsureReady(_root);
        // Snapshots the text of every file after the first run; each of those files must read the
        // same after the second.
        var first = Directory.GetFiles(_root, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllText);
        DpiEnvironmentPreparer.EnsureReady(_root);

        foreach (var (file, text) in first)
            Assert.Equal(text, File.ReadAllText(file));
        // A line the user put into the Discord domain list must survive preparation.
        Assert.Contains("my.discord.example", File.ReadAllLines(Path.Combine(_root, "lists", "dpi-discord-domains.txt")));
    }

    [Fact]
    public void Preparer_ListsEachVpnNodeAddressAsThatOneAddress()
    {
        // VpnNodeUris is static, so it is reset in finally to keep it from reaching other tests.
        // An IPv4 host becomes a /32 entry; a bracketed IPv6 host loses its brackets and becomes
        // /128.
        DpiEnvironmentPreparer.VpnNodeUris = ["vless://id@192.0.2.7:443", "vless://id@[2001:db8::1]:443"];
        try
        {
            DpiEnvironmentPreparer.EnsureReady(_root);
        }
        finally
        {
            DpiEnvironmentPreparer.VpnNodeUris = [];
        }

        var lines = File.ReadAllLines(Path.Combine(_root, "lists", FilesPaths.Websites));
        Assert.Contains("192.0.2.7/32", lines);
        Assert.Contains("2001:db8::1/128", lines);
    }

    [Fact]
    public void VoicePatch_KeepsTheNextPhaseSeparate()
    {
        WriteProfile("general.bat", Profile);

        DpiDiscordVoicePatchService.Apply(_root);

        var args = DpiBatProfileParser.ParseWinwsArgs(_root, "general.bat").ToList();
        // The cutoff argument closes the voice phase; the two arguments after it must start the
        // next phase, so the patch did not run into it.
        var end = args.IndexOf("--dpi-desync-cutoff=n2");
        Assert.True(end > 0);
        Assert.Equal(["--new", "--filter-tcp=443"], args.Skip(end + 1).Take(2));
    }

    [Fact]
    public void GamesPatch_KeepsTheLineContinuationOfAnArgsLine()
    {
        // The ARGS line ends in a caret, so the patch must keep that caret at the end of the line
        // it rewrites.
        WriteProfile("service.bat", "set ARGS=--filter-udp=443 --foo ^\r\n--bar\r\n");

        DpiGamesPatchService.Apply(_root);

        var lines = File.ReadAllLines(Path.Combine(_root, "service.bat"));
        Assert.StartsWith("set ARGS=--filter-udp=443 --foo", lines[0]);
        Assert.EndsWith("^", lines[0]);
        Assert.Equal("--bar", lines[1]);
    }

    [Fact]
    public async Task Benchmark_PicksTheBestVariant_AndRanksItFirst()
    {
        // Seven variants; variant k lets the first k of seven targets through (they answer 401).
        const int variants = 7;
        for (var k = 1; k <= variants; k++)
            WriteProfile($"general (ALT{k}).bat", $"start \"zapret: %~n0\" /min \"%BIN%winws.exe\" --variant={k}\r\n");
        WriteWinwsStandIn();
        var current = Path.Combine(_root, "bin", "current.txt");
        using var server = new LoopbackServer(path =>
        {
            // The server learns which variant is running from current.txt; before any start the
            // variant counts as 0, so every target fails.
            var variant = File.Exists(current)
                ? int.Parse(Regex.Match(File.ReadAllText(current), @"--variant=(\d+)").Groups[1].Value)
                : 0;
            // Target t answers 401 when t is at most the running variant, otherwise 500. With
            // variant 3, paths /1 to /3 get 401 and /4 to /7 get 500.
            return int.Parse(path.TrimStart('/')) <= variant ? 401 : 500;
        });
        var targets = Enumerable.Range(1, variants)
            .Select(t => new ZapretTarget { Name = "Discord" + t, Url = server.Url(t.ToString()), PingHost = "127.0.0.1" })
            .ToList();

        var (best, ranking) = await new ZapretConfigBenchmark().RunAllAsync(
            _root, targets, new Progress<string>(), CancellationToken.None);

        Assert.Equal("general (ALT7).bat", best);
        Assert.Equal("general (ALT7).bat", ranking[0].FileName);
        Assert.True(ranking[0].IsBest);
        // 21 is the successful HTTP count the test expects the benchmark to record for the winning
        // variant.
        Assert.Equal(21, ranking[0].HttpOk);
        // After ranking, the benchmark must leave no engine running.
        Assert.False(DpiHiddenLauncher.IsEngineRunning());
    }

    [Fact]
    public async Task ServiceChecks_MarkAReachedTargetAccessible_AndAFailedOneUnknown()
    {
        // Every path answers 401, which counts as reaching the target.
        using var server = new LoopbackServer(_ => 401);
        var targets = new List<ZapretTarget>
        {
            new() { Name = "Reached", Url = server.Url("ok"), PingHost = "127.0.0.1" },
            new() { Name = "Closed", Url = $"http://127.0.0.1:{VpnLinksTests.FreePort()}/", PingHost = "127.0.0.1" },
        };
        var items = new ObservableCollection<ServiceCheckItem>();
        var tester = new ServiceTester();

        // Placeholders are filled in first, one per target in order, and RunStandardAsync then
        // updates those same items.
        tester.FillStandardPlaceholders(items, targets);
        await tester.RunStandardAsync(items, null, CancellationToken.None, targets);

        Assert.Equal(AppText.Get("ServiceStatusAccessible"), items[0].Status);
        Assert.Contains("=401", items[0].Details);
        Assert.Equal(AppText.Get("ServiceStatusUnknown"), items[1].Status);
        Assert.DoesNotContain("=401", items[1].Details);
    }

    [Fact]
    public void UserTargets_FollowTheCatalogue_OncePerAddress()
    {
        var catalogue = ZapretTargetCatalog.LoadStandardTargets();

        // The same address twice, once with spaces around it, plus an empty entry: only one user
        // target may be added.
        var merged = UserTargetsService.LoadMergedTargets(["example.org/a/b", " example.org/a/b ", ""]);

        Assert.Equal(catalogue.Count + 1, merged.Count);
        var user = merged[^1];
        Assert.True(BenchmarkScoring.IsUserTarget(user.Name));
        // The user target's URL is the prefix from StringTable.Get("str_0072") followed by the
        // trimmed address.
        Assert.Equal(StringTable.Get("str_0072") + "example.org/a/b", user.Url);
        // The ping host is the address without its path.
        Assert.Equal("example.org", user.PingHost);
    }

    [Fact]
    public void Catalogue_PingHostOfAWwwAddress_IsItsHost()
    {
        var google = ZapretTargetCatalog.LoadStandardTargets().Single(t => t.Name == "Google");

        Assert.Equal("www.gstatic.com", google.PingHost);
    }

    private static async Task WaitForFileAsync(string path)
    {
        // Polls up to 50 times at 100 ms and returns without error if the file never appears.
        for (var i = 0; i < 50 && !File.Exists(path); i++)
            await Task.Delay(100);
    }

    /// <summary>An HTTP server on 127.0.0.1 answering each path with the status the test gives.</summary>
    private sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// The port is chosen by VpnLinksTests.FreePort before the listener starts on it.
        /// </summary>
        private readonly int _port = VpnLinksTests.FreePort();

        public LoopbackServer(Func<string, int> status)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _listener.Start();
            // Background loop that serves requests until the listener is closed; the task is not
            // awaited.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var context = await _listener.GetContextAsync();
                        // The delegate gets the path with its leading slash, such as "/3".
                        context.Response.StatusCode = status(context.Request.Url!.AbsolutePath);
                        context.Response.Close();
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                    }
                }
            });
        }

        public string Url(string path) => $"http://127.0.0.1:{_port}/{path}";

        /// <summary>
        /// Closing the listener makes IsListening false and ends the serving loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
