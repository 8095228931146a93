/*
 * Fills observable lists of check items and then probes each entry in parallel, writing status,
 * latency and details back into the same items. Standard runs match targets to items by name,
 * while DPI runs match them by position, so each fill method should run with the same target list
 * or suite before its matching run. Every probe loop goes through one bounded-parallel helper,
 * which reports progress and waits for all work before returning. A benchmark run uses the same
 * HTTP probes and ping but writes no items. It sums per-target counts into a single result.
 */
using System.Collections.ObjectModel;
using GarteRio.App.Models;
using GarteRio.Text;
using JsonSourceGeneration;

namespace GarteRio.App.Services;

public sealed class ServiceTester
{
    /// <summary>
    /// Each tuple is one HTTP probe, a header value plus extra host strings, and the three entries
    /// run in this order for every standard target. Each result becomes a "header=code" detail part
    /// that InferStatus and the benchmark parse.
    /// </summary>
    private static readonly (string Header, string[] HttpExtra)[] RawProbeOrder =
    {
        ("origin", ["traffic.alt.ru"]),
        ("same-origin", ["alt.ru", "traffic.alt.ru", "www.alt.ru"]), ("noorigin", ["api.alt.ru", "traffic.alt.ru", "cdn.alt.ru"])
    };

    /// <summary>
    /// Used only by the DPI run, which sends a request body with each probe.
    /// </summary>
    private static readonly (string Header, string[] HttpExtra)[] RawProbeOrderDpi =
    {
        ("origin", ["traffic.alt.ru"]),
        ("same-origin", ["alt.ru", "traffic.alt.ru", "www.alt.ru"]), ("noorigin", ["api.alt.ru", "traffic.alt.ru", "cdn.alt.ru"])
    };

    private const int BrowserProbeTimeoutSeconds = 5;
    /// <summary>
    /// Serves both as the size of the random request body and as the response read limit given to
    /// the probe.
    /// </summary>
    private const int DpiResponseReadBytes = 64 * 1024;
    /// <summary>
    /// Acts as the default parallelism and as its upper cap. A caller asking for 20 still gets 8.
    /// </summary>
    private const int DefaultMaxParallelTargets = 8;

    public bool CurlAvailable => ToolProbe.IsAvailable;

    /// <summary>
    /// A target with no Url shows the ping label plus its ping host as its target text. The item
    /// Name is later used as the lookup key by RunStandardAsync.
    /// </summary>
    public void FillStandardPlaceholders(
        ObservableCollection<ServiceCheckItem> items,
        IReadOnlyList<ZapretTarget>? targets = null)
    {
        items.Clear();
        foreach (var target in targets ?? ZapretTargetCatalog.LoadStandardTargets())
        {
            items.Add(new ServiceCheckItem
            {
                Name = target.Name,
                Target = target.Url ?? AppText.Get("LabelPingProbe") + target.PingHost,
                Mode = ServiceTestMode.Standard
            });
        }
    }

    public async Task FillDpiPlaceholdersAsync(
        ObservableCollection<ServiceCheckItem> items,
        CancellationToken cancellationToken)
    {
        items.Clear();
        // The suite is loaded again in RunDpiCheckersAsync, and items are matched there by index,
        // so both loads must return entries in the same order.
        var suite = await DpiCheckerSuiteLoader.LoadAsync(cancellationToken);
        foreach (var entry in suite)
        {
            items.Add(new ServiceCheckItem
            {
                Name = entry.Country + " · " + entry.Provider,
                Target = entry.Host,
                Mode = ServiceTestMode.DpiCheckers
            });
        }
    }

    public async Task RunStandardAsync(
        ObservableCollection<ServiceCheckItem> items,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        IReadOnlyList<ZapretTarget>? targets = null)
    {
        var entries = targets ?? ZapretTargetCatalog.LoadStandardTargets();
        // Each index is one target. A target whose name has no matching item is skipped silently,
        // and if several targets share a name they all update the first matching item.
        await RunProbeParallelSettledAsync(entries.Count, async index =>
        {
            var target = entries[index];
            var item = items.FirstOrDefault(i => i.Name == target.Name);
            if (item is null)
                return;

            // Reset the item before probing so stale results from a previous run are not shown
            // while this one is in flight.
            item.Status = AppText.Get("ServiceStatusChecking");
            item.Latency = AppText.Get("ServicePlaceholderDash");
            item.Details = AppText.Get("ServicePlaceholderDash");

            var httpParts = new List<string>();

            if (target.Url is not null)
            {
                // With no probe tool available, a single explanatory part is added instead of
                // probe codes. InferStatus then finds no "=401" part and reports Unknown.
                if (!ToolProbe.IsAvailable)
                {
                    httpParts.Add(AppText.Get("DetailCurlNotFoundProbe"));
                }
                else
                {
                    foreach (var (header, extra) in RawProbeOrder)
                    {
                        // Checked between probes so cancellation stops a target after its current
                        // probe rather than after all three.
                        cancellationToken.ThrowIfCancellationRequested();
                        var probeResult = await ToolProbe.RunProbeAsync(
                            target.Url,
                            header,
                            extra,
                            BrowserProbeTimeoutSeconds,
                            cancellationToken);
                        httpParts.Add(header + "=" + probeResult.Code);
                    }
                }
            }

            // Falls back from ping host to the URL's host to an empty string; the empty string
            // yields the dash placeholder, not a failure.
            var latency = await QuickPingAsync(target.PingHost ?? UrlHost(target.Url), cancellationToken);
            item.Latency = latency;
            item.Details = httpParts.Count > 0 ? string.Join(' ', httpParts) : AppText.Get("ServiceNoHttpProbe");
            // Status comes from the HTTP parts and the ping text together. For example, parts
            // "origin=401 same-origin=403 noorigin=500" give NoAccess, because not every part is
            // 401 or 403.
            item.Status = InferStatus(httpParts, latency);
        }, progress, cancellationToken);
    }

    public async Task<StandardBenchmarkResult> RunStandardBenchmarkAsync(
        IReadOnlyList<ZapretTarget> targets,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        int? maxParallel = null)
    {
        // One slot per target index, so each parallel task writes only its own slot and no locking
        // is needed. Aggregation happens only after every task has finished.
        var results = new BenchmarkTargetCounts[targets.Count];

        await RunProbeParallelSettledAsync(targets.Count, async index =>
        {
            var target = targets[index];
            var httpParts = new List<string>();

            // Unlike the standard run, a missing tool leaves httpParts empty, so this target
            // contributes only ping counts.
            if (target.Url is not null && ToolProbe.IsAvailable)
            {
                foreach (var (header, extra) in RawProbeOrder)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var probeResult = await ToolProbe.RunProbeAsync(
                        target.Url,
                        header,
                        extra,
                        BrowserProbeTimeoutSeconds,
                        cancellationToken);
                    httpParts.Add(header + "=" + probeResult.Code);
                }
            }

            var counts = new BenchmarkTargetCounts();
            var isCritical = BenchmarkScoring.IsCriticalTarget(target.Name);
            var isUser = BenchmarkScoring.IsUserTarget(target.Name);

            // Each part is classified once, checked in order: "=401" counts as OK, then either
            // cached table string counts as an error, then "=403" counts as unsupported. Any other
            // code is not counted at all.
            foreach (var part in httpParts)
            {
                if (part.Contains("=401", StringComparison.Ordinal))
                {
                    counts.HttpOk++;
                    if (isCritical)
                        counts.CriticalOk++;
                }
                else if (part.Contains(StringTable.GetCachedString2740(), StringComparison.Ordinal)
                         || part.Contains(StringTable.GetCachedString2741(), StringComparison.Ordinal))
                {
                    counts.HttpError++;
                    if (isCritical)
                        counts.CriticalFail++;
                }
                else if (part.Contains("=403", StringComparison.Ordinal))
                {
                    counts.HttpUnsupported++;
                }
            }

            // A critical or user target with a Url passes if any one of its probes returned 401.
            // Targets without a Url are left out of those totals.
            if (isCritical && target.Url is not null)
            {
                counts.HasCriticalTarget = true;
                counts.CriticalTargetPassed = httpParts.Any(p => p.Contains("=401", StringComparison.Ordinal));
            }

            if (isUser && target.Url is not null)
            {
                counts.HasUserTarget = true;
                counts.UserTargetPassed = httpParts.Any(p => p.Contains("=401", StringComparison.Ordinal));
            }

            var latency = await QuickPingAsync(target.PingHost ?? UrlHost(target.Url), cancellationToken);
            // Both the ping failure text and the dash for an empty host count as a ping failure.
            // Every target therefore adds exactly one to either PingOk or PingFail.
            if (latency == AppText.Get("PingFail") || latency == AppText.Get("ServicePlaceholderDash"))
                counts.PingFail = 1;
            else
                counts.PingOk = 1;

            results[index] = counts;
        }, progress, cancellationToken, maxParallel);

        // Sums the per-target slots. For example, two critical targets where only one had a 401
        // probe give CriticalTargetsTotal 2 and CriticalTargetsPassed 1.
        var benchmark = new StandardBenchmarkResult();
        foreach (var item in results)
        {
            benchmark.HttpOk += item.HttpOk;
            benchmark.HttpError += item.HttpError;
            benchmark.HttpUnsup += item.HttpUnsupported;
            benchmark.PingOk += item.PingOk;
            benchmark.PingFail += item.PingFail;
            benchmark.CriticalOk += item.CriticalOk;
            benchmark.CriticalFail += item.CriticalFail;
            if (item.HasCriticalTarget)
            {
                benchmark.CriticalTargetsTotal++;
                if (item.CriticalTargetPassed)
                    benchmark.CriticalTargetsPassed++;
            }
            if (item.HasUserTarget)
            {
                benchmark.UserTargetsTotal++;
                if (item.UserTargetPassed)
                    benchmark.UserTargetsPassed++;
            }
        }

        return benchmark;
    }

    /// <summary>
    /// Holds one target's tallies. The ping fields are 0 or 1, and the HTTP fields count probe
    /// parts.
    /// </summary>
    private struct BenchmarkTargetCounts
    {
        public int HttpOk;
        public int HttpError;
        public int HttpUnsupported;
        public int PingOk;
        public int PingFail;
        public int CriticalOk;
        public int CriticalFail;
        public bool HasCriticalTarget;
        public bool CriticalTargetPassed;
        public bool HasUserTarget;
        public bool UserTargetPassed;
    }

    public async Task RunDpiCheckersAsync(
        ObservableCollection<ServiceCheckItem> items,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Without the probe tool, every existing item is marked skipped and no suite is loaded.
        if (!ToolProbe.IsAvailable)
        {
            foreach (var item in items)
            {
                item.Status = AppText.Get("ServiceStatusSkipped");
                item.Details = AppText.Get("DetailCurlNotFoundNoDpi");
            }

            return;
        }

        var suite = await DpiCheckerSuiteLoader.LoadAsync(cancellationToken);
        // One random body is shared by every DPI probe in this run.
        var probeBody = new byte[DpiResponseReadBytes];
        Random.Shared.NextBytes(probeBody);

        await RunProbeParallelSettledAsync(suite.Count, async index =>
        {
            var entry = suite[index];
            // Items are paired with suite entries by position. An index past the end of the list
            // is skipped.
            var item = items.ElementAtOrDefault(index);
            if (item is null)
                return;

            item.Status = AppText.Get("ServiceStatusChecking");
            item.Details = AppText.Get("ServicePlaceholderDash");

            var parts = new List<string>();
            var likelyBlocked = false;

            foreach (var (header, extra) in RawProbeOrderDpi)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var probeResult = await ToolProbe.RunProbeWithDataAsync(
                    entry.Host,
                    header,
                    extra,
                    probeBody,
                    DpiResponseReadBytes,
                    BrowserProbeTimeoutSeconds,
                    cancellationToken);
                parts.Add(header + "=" + probeResult.Code);
                // One probe flagged as likely blocked is enough to mark the whole entry as no
                // access.
                if (probeResult.LikelyBlocked)
                    likelyBlocked = true;
            }

            item.Details = string.Join(' ', parts);
            item.Latency = AppText.Get("ServicePlaceholderDash");
            item.Status = likelyBlocked ? AppText.Get("ServiceStatusNoAccess") : AppText.Get("ServiceStatusAccessible");
            item.Target = entry.Host;
        }, progress, cancellationToken);
    }

    private static string InferStatus(IReadOnlyList<string> parts, string pingText)
    {
        // With no HTTP parts, the ping decides the status: a successful ping gives Accessible, and
        // a failed ping or the dash gives Unknown.
        if (parts.Count == 0)
            return pingText == AppText.Get("PingFail") || pingText == AppText.Get("ServicePlaceholderDash")
                ? AppText.Get("ServiceStatusUnknown")
                : AppText.Get("ServiceStatusAccessible");

        // Parts with no 401 at all give Unknown rather than NoAccess.
        if (parts.Any(p => p.Contains("=401", StringComparison.Ordinal)))
        {
            if (parts.All(p => p.Contains("=401", StringComparison.Ordinal) || p.Contains("=403", StringComparison.Ordinal)))
                return AppText.Get("ServiceStatusAccessible");

            return AppText.Get("ServiceStatusNoAccess");
        }

        return AppText.Get("ServiceStatusUnknown");
    }

    /// <summary>
    /// Returns an empty string for a null or relative URL. QuickPingAsync turns that into the dash
    /// placeholder.
    /// </summary>
    private static string UrlHost(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : "";

    /// <summary>
    /// Sends three pings with a 5000 ms timeout each and averages only the successful replies.
    /// Round trips of 20, 30 and 40 ms give "30" followed by the ms label.
    /// </summary>
    private static async Task<string> QuickPingAsync(string host, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(host))
            return AppText.Get("ServicePlaceholderDash");

        try
        {
            using var ping = new System.Net.NetworkInformation.Ping();
            var samples = new List<long>();
            for (var i = 0; i < 3; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The token is not passed to the ping, so cancellation is only noticed between
                // attempts.
                var reply = await ping.SendPingAsync(host, 5000);
                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                    samples.Add(reply.RoundtripTime);
            }

            if (samples.Count == 0)
                return AppText.Get("PingFail");

            var avg = samples.Average();
            return $"{avg:F0} {AppText.Get("PingMs")}";
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Any other failure becomes the ping failure text. A cancellation exception is not
            // caught here and propagates to the caller.
            return AppText.Get("PingFail");
        }
    }

    private static async Task RunProbeParallelSettledAsync(
        int count,
        Func<int, Task> probe,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        int? maxParallel = null)
    {
        // Clamps the request to 1 through 8. Null gives 8, and 0 or a negative value gives 1.
        var limit = Math.Clamp(maxParallel ?? DefaultMaxParallelTargets, 1, DefaultMaxParallelTargets);
        using var semaphore = new SemaphoreSlim(limit);
        var tasks = Enumerable.Range(0, count).Select(async index =>
        {
            // If the wait is cancelled, the exception is thrown before the try block, so no slot
            // is released that was never acquired.
            await semaphore.WaitAsync(cancellationToken);
            try
            {
                // The number reported is this index's position, not a completion count, so reports
                // may arrive out of order.
                progress?.Report(AppText.Format("ServiceProbeProgress", index + 1, count));
                await probe(index);
            }
            finally
            {
                semaphore.Release();
            }
        });

        // Waits for every probe. If any probe threw, the exception surfaces here, but only after
        // all tasks have finished.
        await Task.WhenAll(tasks);
    }
}
