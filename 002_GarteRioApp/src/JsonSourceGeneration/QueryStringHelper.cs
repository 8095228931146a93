/*
 * Parses a query string into a case-insensitive map and reads it by trying alternative key names
 * in order, so one setting can have several spellings.
 */
namespace JsonSourceGeneration
{
    internal static class QueryStringHelper
    {
        public static Dictionary<string, string> ParseQuery(string? query)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // All leading '?' go; a null query yields the empty map.
            var q = query?.TrimStart('?');

            if (string.IsNullOrEmpty(q))
            {
                return dict;
            }

            foreach (var part in q.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits at the first '=' only, so "a=b=c" gives value "b=c"; a later duplicate
                // key overwrites an earlier one.
                var kv = part.Split('=', 2);
                var key = Uri.UnescapeDataString(kv[0]);
                var val = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
                dict[key] = val;
            }

            return dict;
        }

        public static string? GetFirstValue(Dictionary<string, string> d, params string[] keys)
        {
            foreach (var k in keys)
            {
                if (d.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v))
                {
                    return v;
                }
            }

            return null;
        }

        public static bool IsTrueValue(Dictionary<string, string> d, params string[] keys)
        {
            var v = GetFirstValue(d, keys);
            // The match is case-sensitive, so "True" or "on" counts as false.
            return v is "1" or "true" or "yes";
        }
    }
}
