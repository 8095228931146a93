using GarteRio.App.Models;
using GarteRio.Text;

namespace GarteRio.App.Services;

/// <summary>
/// Правила оценки вариантов DPI: сравнение результатов, выбор лучшего и роли целей каталога.
/// </summary>
public static class BenchmarkScoring
{
    /// <summary>
    /// Catalogue names (Resources\list-general.txt and its built-in fallback) start with the service
    /// name. Discord and YouTube are what the bypass bundle is for, so their targets are critical and
    /// also make up the quick pass.
    /// </summary>
    private static readonly string[] CriticalPrefixes = ["Discord", "YouTube"];

    /// <summary>
    /// Greater than zero when <paramref name="a"/> is better: higher Score first, then more ping
    /// replies.
    /// </summary>
    public static int Compare(StandardBenchmarkResult a, StandardBenchmarkResult b)
    {
        var byScore = a.Score.CompareTo(b.Score);
        return byScore != 0 ? byScore : a.TieBreakerPing.CompareTo(b.TieBreakerPing);
    }

    public static string FormatScoreSummary(StandardBenchmarkResult result) =>
        $"HTTP {result.HttpOk}/{result.HttpOk + result.HttpError} · пинг {result.PingOk}/{result.PingOk + result.PingFail}";

    /// <summary>
    /// The best of the candidates that qualify: at least one HTTP success and every critical target
    /// passed. Null when none qualifies.
    /// </summary>
    public static (string File, StandardBenchmarkResult Result)? PickBest(
        List<(string Key, StandardBenchmarkResult Value)> candidates)
    {
        (string File, StandardBenchmarkResult Result)? best = null;
        foreach (var (file, result) in candidates)
        {
            if (result.Score <= 0 || !result.AllCriticalPassed)
                continue;
            if (best is null || Compare(result, best.Value.Result) > 0)
                best = (file, result);
        }

        return best;
    }

    public static bool IsCriticalTarget(string name) =>
        CriticalPrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    public static bool IsQuickBenchmarkTarget(string name) => IsCriticalTarget(name);

    /// <summary>
    /// User targets are named by UserTargetsService: the user-target prefix followed by a number.
    /// </summary>
    public static bool IsUserTarget(string name)
    {
        var prefix = StringTable.Get("str_0273");
        return name.StartsWith(prefix, StringComparison.Ordinal)
               && int.TryParse(name.AsSpan(prefix.Length), out _);
    }
}
