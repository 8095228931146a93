using System.Globalization;
using System.Text.RegularExpressions;

namespace GarteRio.App.Services;

/// <summary>
/// Country of a server profile: ISO code from its title, display name, flag emoji and flag image.
/// </summary>
public static class CountryFlagHelper
{
    private static readonly Dictionary<string, string> RussianNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["RU"] = "Россия", ["DE"] = "Германия", ["NL"] = "Нидерланды", ["FI"] = "Финляндия", ["SE"] = "Швеция",
        ["NO"] = "Норвегия", ["PL"] = "Польша", ["FR"] = "Франция", ["GB"] = "Великобритания", ["US"] = "США",
        ["CA"] = "Канада", ["TR"] = "Турция", ["KZ"] = "Казахстан", ["AM"] = "Армения", ["GE"] = "Грузия",
        ["LV"] = "Латвия", ["LT"] = "Литва", ["EE"] = "Эстония", ["AT"] = "Австрия", ["CH"] = "Швейцария",
        ["IT"] = "Италия", ["ES"] = "Испания", ["CZ"] = "Чехия", ["RO"] = "Румыния", ["BG"] = "Болгария",
        ["MD"] = "Молдова", ["UA"] = "Украина", ["BY"] = "Беларусь", ["AE"] = "ОАЭ", ["IL"] = "Израиль",
        ["JP"] = "Япония", ["SG"] = "Сингапур", ["HK"] = "Гонконг", ["IN"] = "Индия", ["AU"] = "Австралия",
        ["HU"] = "Венгрия", ["RS"] = "Сербия", ["CY"] = "Кипр", ["IE"] = "Ирландия", ["BE"] = "Бельгия",
        ["DK"] = "Дания", ["PT"] = "Португалия", ["GR"] = "Греция", ["AZ"] = "Азербайджан", ["UZ"] = "Узбекистан",
        ["KG"] = "Киргизия", ["CN"] = "Китай", ["KR"] = "Южная Корея", ["BR"] = "Бразилия", ["IS"] = "Исландия",
    };

    /// <summary>Leading code such as "DE Berlin", "[DE] Berlin" or "DE | Berlin" (upper case only).</summary>
    private static readonly Regex LeadingCodeRegex = new(
        @"^\[?(?<code>[A-Z]{2})\]?(?![A-Za-z0-9])[\s|_:\-]*",
        RegexOptions.Compiled);

    private static readonly Lazy<Dictionary<string, string>> CodesByName = new(BuildCodesByName);

    public static string GetCountryDisplayName(string? code)
    {
        var region = TryRegion(code);
        if (region is null)
            return "—";
        return RussianNames.TryGetValue(region.TwoLetterISORegionName, out var name) ? name : region.EnglishName;
    }

    /// <summary>"DE" gives the two regional indicator symbols of the German flag; an unknown code gives "".</summary>
    public static string ToFlagEmoji(string? code)
    {
        var region = TryRegion(code);
        if (region is null)
            return "";
        return string.Concat(region.TwoLetterISORegionName.Select(c => char.ConvertFromUtf32(0x1F1E6 + (c - 'A'))));
    }

    /// <summary>PNG of the flag on a public flag image host; null hides the image.</summary>
    public static string? GetFlagImageUrl(string? code)
    {
        var region = TryRegion(code);
        return region is null ? null : $"https://flagcdn.com/w40/{region.TwoLetterISORegionName.ToLowerInvariant()}.png";
    }

    /// <summary>
    /// A leading ISO code is taken and cut from the title; otherwise a country named anywhere in the
    /// title (in Russian or English) gives the code and the title stays as it is.
    /// </summary>
    public static (string? CountryCode, string CleanTitle) ParseProfileName(string name)
    {
        var title = name.Trim();
        var lead = LeadingCodeRegex.Match(title);
        if (lead.Success && TryRegion(lead.Groups["code"].Value) is { } region)
        {
            var rest = title[lead.Length..].Trim();
            return (region.TwoLetterISORegionName, rest.Length > 0 ? rest : GetCountryDisplayName(region.TwoLetterISORegionName));
        }

        foreach (var (countryName, code) in CodesByName.Value)
        {
            if (Regex.IsMatch(title, $@"(?<!\w){Regex.Escape(countryName)}(?!\w)", RegexOptions.IgnoreCase))
                return (code, title);
        }

        return (null, title);
    }

    private static RegionInfo? TryRegion(string? code)
    {
        if (code is not { Length: 2 } || !code.All(char.IsAsciiLetter))
            return null;
        try
        {
            return new RegionInfo(code.ToUpperInvariant());
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static Dictionary<string, string> BuildCodesByName()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (code, name) in RussianNames)
        {
            map[name] = code;
            if (TryRegion(code) is { } region)
                map.TryAdd(region.EnglishName, code);
        }
        return map;
    }
}
