using GarteRio.App.Utilities;

namespace GarteRio.App.Services;

/// <summary>
/// Curates a fetched subscription down to what the app's engine can actually connect with,
/// before it is ever added to the profile list. Entries that cannot work are dropped.
/// </summary>
public static class SubscriptionCuration
{
    /// <summary>
    /// The keep-able, best-first subset of a fetched set of links, plus the number removed. Each
    /// share link is tagged with a tier via its scheme and query (never a display label); links
    /// with a negative tier are dropped, the rest are ordered by tier and then by their original
    /// position. If nothing would survive, the input is returned unchanged. Side-effect-free.
    /// </summary>
    public static IReadOnlyList<string> Curate(IReadOnlyList<string> uris, out int dropped)
    {
        var tiered = uris.Select((u, i) => (uri: u, index: i, tier: Tier(u)));
        // Ties keep their input order: with tiers 3, 0, 3 the result is the second link first,
        // then the first and the third.
        var kept = tiered.Where(x => x.tier >= 0).OrderBy(x => x.tier).ThenBy(x => x.index).Select(x => x.uri).ToList();
        // Here dropped is 0 because the input comes back whole.
        if (kept.Count == 0) // nothing recognised survived — don't strand the user with an empty set
        {
            dropped = 0;
            return uris;
        }
        dropped = uris.Count - kept.Count;
        return kept;
    }

    /// <summary>
    /// Tier of a share link: <c>-1</c> = dropped, <c>0</c> = VLESS with no security or TLS over TCP,
    /// <c>1</c> = Reality, <c>2</c> = the remaining known security, <c>3</c> = anything else (kept as-is).
    /// </summary>
    public static int Tier(string uri)
    {
        // A link with no "://" uses the whole string as its scheme, which gives tier 3.
        string scheme = uri.Split("://", 2)[0].ToLowerInvariant();
        if (scheme is "ss" or "ssr" or "tuic") return -1;
        if (scheme != "vless") return 3;                             // never ours to drop
        var q = ParseQuery(uri);
        // A link with no security key is read as "none", and one with no type as "tcp".
        string security = q.GetValueOrDefault("security", "none").ToLowerInvariant();
        string transport = q.GetValueOrDefault("type", "tcp").ToLowerInvariant();
        string flow = q.GetValueOrDefault("flow", "").ToLowerInvariant();
        if (security is "none" or "tls")
            return transport == "tcp" ? 0 : 3;
        if (security == "reality")
            return flow == "xtls-rprx-vision" ? -1 : 1;
        // The tier-2 security name comes from the text table, not from a literal here.
        if (security == AppText.Get("SubscriptionTierTwoSecurity"))
            return 2;
        return 3;
    }

    private static Dictionary<string, string> ParseQuery(string uri)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int q = uri.IndexOf('?');
        if (q < 0) return dict;
        int h = uri.IndexOf('#', q);
        string part = h < 0 ? uri[(q + 1)..] : uri[(q + 1)..h];
        foreach (string pair in part.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            string key = Uri.UnescapeDataString(kv[0]);
            // A plus in a value is read as a space before unescaping, as in form-encoded queries.
            string val = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            // When a key appears twice, the last value wins; key matching ignores case.
            dict[key] = val;
        }
        return dict;
    }
}
