/*
 * Builds the target list by adding the standard catalog first, deduplicated case-insensitively by
 * Url, else PingHost, else Name. It then appends custom URLs, normalized to start with one of two
 * table prefixes and named with a running count.
 */
using GarteRio.App.Models;
using GarteRio.Text;

namespace GarteRio.App.Services;

public static class UserTargetsService
{
    /// <summary>
    /// Объединяет стандартный каталог целей с пользовательскими строками.
    /// </summary>
    public static IReadOnlyList<ZapretTarget> LoadMergedTargets(IEnumerable<string> customUrls)
    {
        var list = new List<ZapretTarget>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var t in ZapretTargetCatalog.LoadStandardTargets())
        {
            // Цели без URL учитываются по PingHost или имени.
            var key = t.Url ?? t.PingHost ?? t.Name;
            if (seen.Add(key)) list.Add(t);
        }

        var acceptedCount = 0;
        foreach (var raw in customUrls)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var url = raw.Trim();
            if (!url.StartsWith(StringTable.Get("str_0059"), StringComparison.OrdinalIgnoreCase)
                && !url.StartsWith(StringTable.Get("str_0072"), StringComparison.OrdinalIgnoreCase))
                url = StringTable.Get("str_0072") + url;
            // Duplicates of catalog keys or earlier entries are dropped and do not advance the
            // counter, so generated names stay consecutive.
            if (!seen.Add(url)) continue;
            acceptedCount++;
            // Хост для пинга = URL без протокола и пути.
            var ping = url.Replace(StringTable.Get("str_0072"), string.Empty, StringComparison.OrdinalIgnoreCase)
                          .Replace(StringTable.Get("str_0059"), string.Empty, StringComparison.OrdinalIgnoreCase);
            var slash = ping.IndexOf('/');
            // For the URL built from "example.org/a", this leaves "example.org".
            if (slash >= 0) ping = ping[..slash];
            list.Add(new ZapretTarget
            {
                Name = StringTable.Get("str_0273") + acceptedCount,
                Url = url,
                PingHost = ping,
            });
        }

        return list;
    }
}
