/*
 * Ranks batch configs by running each one in turn through DpiHiddenLauncher and benchmarking
 * connectivity while it runs. RunAllAsync makes two passes: a quick pass over every config against
 * a reduced target set, then a lab pass that re-tests only the top-scoring finalists against all
 * targets. Every measurement goes through RunOneSessionAsync, which restarts the launcher with one
 * config, waits for it to settle and hands the targets to a shared tester. Non-finalists keep
 * their quick score and finalists take their lab score. The best config is chosen only among the
 * finalists.
 */
using GarteRio.App.Models;
using GarteRio.Text;
using JsonSourceGeneration;

namespace GarteRio.App.Services;

/// <summary>
/// Запускает каждый .bat по очереди, замеряет пинг/HTTP и ранжирует конфиги.
/// </summary>
public sealed class ZapretConfigBenchmark
{
    /// <summary>
    /// One tester instance serves every session in both passes.
    /// </summary>
    readonly ServiceTester _tester = new();

    /// <summary>
    /// These are settle budgets, not probe timeouts: RunOneSessionAsync waits timeoutMs minus 2000
    /// ms after the process appears, so 500 ms for the quick pass and 3000 ms for the lab pass.
    /// </summary>
    const int QuickTimeoutMs = 2500;
    const int LabTimeoutMs = 5000;
    /// <summary>
    /// Caps how many configs reach the lab pass, and SelectQuickTargets reuses it as its fallback
    /// target count.
    /// </summary>
    const int FinalistLimit = 6;
    public const int EstimatedSecondsPerVariant = 28;

    public async Task<(string? BestConfig, IReadOnlyList<ZapretConfigRankItem> Ranking)> RunAllAsync(
        string engineRoot,
        IReadOnlyList<ZapretTarget> targets,
        IProgress<string> progress,
        CancellationToken cancellationToken,
        IProgress<BenchmarkProgressReport>? stepProgress = null)
    {
        // Both checks run before any process is started, so failing here leaves nothing to stop.
        if (!ToolProbe.IsAvailable)
            throw new InvalidOperationException(StringTable.LabAdminRequired);

        var configs = ZapretConfigDiscovery.DiscoverConfigFiles(engineRoot);
        if (configs.Count == 0)
            throw new InvalidOperationException(StringTable.LabNoConfigs);

        // Chosen once, so every config in the quick pass faces the same targets and their scores
        // stay comparable.
        var quickTargets = SelectQuickTargets(targets);
        var totalConfigs = configs.Count;

        if (HostManager.IsHostInstalled())
        {
            progress.Report(StringTable.LabElevatedLoaded);
            // Awaited before the first session starts.
            await DpiHiddenLauncher.EnsureElevatedSessionAsync(cancellationToken).ConfigureAwait(false);
        }

        progress.Report($"{StringTable.LabStart}{totalConfigs}{StringTable.LabStartSuffix}");

        // Keeps each config's original index so that finalists are later labelled with their
        // position in the full list.
        var quickResults = new List<(string File, int VariantIndex, StandardBenchmarkResult Result)>(configs.Count);

        for (var i = 0; i < configs.Count; i++)
        {
            // Cancellation surfaces as an exception, and no partial ranking is returned.
            cancellationToken.ThrowIfCancellationRequested();

            var file = configs[i];
            var variantName = DpiVariantListHelper.FormatVariantSummary(file, i);

            // Сразу отчитываемся о текущей варианте
            stepProgress?.Report(new BenchmarkProgressReport
            {
                Current = i,
                Total = totalConfigs,
                Message = StringTable.LabVariantRunning + variantName + StringTable.Ellipsis
            });

            progress.Report($"{StringTable.LabVariantRunning}{variantName}{StringTable.CounterOpen}{i + 1}{StringTable.CounterOf}{totalConfigs}{StringTable.LabVariantPingStart}");

            // The quick pass uses a subset of targets, a shorter settle time and 4 targets probed at
            // once. The lab pass uses all targets, a longer settle time and 3 at once.
            var result = await RunOneSessionAsync(
                engineRoot, file, quickTargets, QuickTimeoutMs, 4, progress,
                cancellationToken).ConfigureAwait(false);

            quickResults.Add((file, i, result));
        }

        // The comparer passes its arguments swapped, so ascending order puts the best first.
        // Finalists are the first FinalistLimit entries in that order, or all of them when there
        // are fewer configs.
        var finalists = quickResults
            .OrderBy(s => s.Result, Comparer<StandardBenchmarkResult>.Create((a, b) =>
                BenchmarkScoring.Compare(b, a)))
            .Take(Math.Min(FinalistLimit, quickResults.Count))
            .Select(s => (s.File, s.VariantIndex))
            .ToList();

        progress.Report($"{StringTable.LabFinalistsPicked}{finalists.Count}{StringTable.LabFinalistsSuffix}");

        var labByFile = new Dictionary<string, StandardBenchmarkResult>(StringComparer.OrdinalIgnoreCase);
        var rankItems = new List<ZapretConfigRankItem>(configs.Count);
        // Seeding every file with its quick result gives non-finalists a score in the final
        // ranking, and the lab pass then overwrites the finalist entries.
        foreach (var (file, _) in quickResults.Select(s => (s.File, s.VariantIndex)))
        {
            var quick = quickResults.First(s => s.File == file).Result;
            labByFile[file] = quick;
        }

        for (var i = 0; i < finalists.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var (file, variantIndex) = finalists[i];
            var variantName = DpiVariantListHelper.FormatVariantSummary(file, variantIndex);

            // Lab steps are counted as the tail of the config count: with 10 configs and 6
            // finalists the reports run from 4 to 9, then the final report gives 10.
            stepProgress?.Report(new BenchmarkProgressReport
            {
                Current = totalConfigs - finalists.Count + i,
                Total = totalConfigs,
                Message = StringTable.LabFinalistsPicked + variantName + StringTable.Ellipsis
            });

            progress.Report($"{StringTable.LabFinalistsPicked}{variantName}{StringTable.CounterOpen}{i + 1}{StringTable.CounterOf}{finalists.Count}{StringTable.LabVariantPingStart}");

            var result = await RunOneSessionAsync(
                engineRoot, file, targets, LabTimeoutMs, 3, progress,
                cancellationToken).ConfigureAwait(false);

            // Replaces the quick result, so a finalist is ranked on its lab score alone.
            labByFile[file] = result;
        }

        var finalistNames = new HashSet<string>(finalists.Select(f => f.File), StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < configs.Count; i++)
        {
            var file = configs[i];
            var name = DpiVariantListHelper.FormatVariantLabel(file, i);
            var bench = labByFile[file];

            rankItems.Add(new ZapretConfigRankItem
            {
                VariantIndex = i + 1,
                DisplayName = name,
                FileName = file,
                HttpOk = bench.HttpOk,
                HttpErr = bench.HttpError,
                PingOk = bench.PingOk,
                ScoreSummary = BenchmarkScoring.FormatScoreSummary(bench),
                BenchmarkScore = bench
            });
        }

        // The arguments are swapped as in the finalist sort, which gives descending order with the
        // strongest config first.
        rankItems.Sort((a, b) => BenchmarkScoring.Compare(b.BenchmarkScore, a.BenchmarkScore));

        // Only finalists are eligible because only they were measured against the full target set.
        // When PickBest returns null, no item is marked and the no-good message is reported.
        var best = BenchmarkScoring.PickBest(
            labByFile.Where(kv => finalistNames.Contains(kv.Key))
                     .Select(kv => (kv.Key, kv.Value))
                     .ToList());

        foreach (var item in rankItems)
            item.IsBest = item.FileName == best?.File;

        stepProgress?.Report(new BenchmarkProgressReport
        {
            Current = totalConfigs, Total = totalConfigs, Message = StringTable.LabBenchmarkDone
        });

        progress.Report(best != null ? StringTable.LabBenchmarkBetterFull : StringTable.LabCompleteButNoGood);

        return (best?.File, rankItems);
    }

    // ── Вспомогательные ─────────────────────────────────────────────────────

    async Task<StandardBenchmarkResult> RunOneSessionAsync(
        string engineRoot,
        string file,
        IReadOnlyList<ZapretTarget> targets,
        int timeoutMs,
        int maxParallel,
        IProgress<string> progress,
        CancellationToken cancellationToken)
    {
        // Any failure other than cancellation becomes a result that counts every target as both an
        // HTTP error and a ping failure, so one broken config ranks low instead of aborting the
        // whole run.
        try
        {
            // Перезапускаем процесс заново для чистоты снимка
            DpiHiddenLauncher.StopAll();
            // StopAll runs first so that only this config is running while it is measured.
            DpiHiddenLauncher.StartBat(engineRoot, file);

            // Waits up to 30 seconds for the winws process before the settle delay begins.
            await DpiHiddenLauncher.WaitForWinwsAsync(30000, cancellationToken)
                .ConfigureAwait(false);

            // Clamped at zero, so a timeout below 2000 ms skips the delay instead of passing a
            // negative value.
            await Task.Delay(Math.Max(0, timeoutMs - 2000), cancellationToken).ConfigureAwait(false);

            return await _tester.RunStandardBenchmarkAsync(
                targets, progress, cancellationToken,
                maxParallel).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            AppSessionLog.Instance.Info(StringTable.CategorySecurity,
                StringTable.LabBenchFail + file + StringTable.LabFailSuffix + ex.Message);

            return new StandardBenchmarkResult
            { HttpError = targets.Count, PingFail = targets.Count };
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so no config is left running
            // between sessions or after the run.
            DpiHiddenLauncher.StopAll();
        }
    }

    static IReadOnlyList<ZapretTarget> SelectQuickTargets(IReadOnlyList<ZapretTarget> targets)
    {
        var core = targets.Where(t => BenchmarkScoring.IsQuickBenchmarkTarget(t.Name)).ToList();
        // Uses the targets flagged for quick benchmarking when there are at least three of them.
        // Otherwise it falls back to the first targets, up to six: for example, 2 flagged out of
        // 10 targets gives the first 6.
        if (core.Count >= 3)
            return core;
        return targets.Take(Math.Min(FinalistLimit, targets.Count)).ToList();
    }
}
