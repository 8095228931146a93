/*
 * Turns a raw subscription profile title into a country code and a cleaned display name. Normalize
 * collapses repeated whitespace, pulls out a provider ID, and strips provider meta prefixes, a
 * leading pair of flag emoji and "VK ENCODING" text. CountryFlagHelper.ParseProfileName then
 * refines the title, and its country wins over the emoji one when it finds any. An empty result
 * falls back to the localized default name, and the ID is appended back.
 */
using System.Text.RegularExpressions;

namespace GarteRio.App.Services;

/// <summary>Trim/clean profile titles from subscription providers (country, location, ID).</summary>
public static class ProfileDisplayNameHelper
{
    /// <summary>
    /// Captures the token after "id ="; the second alternative spells id with a look-alike
    /// character so those titles match too.
    /// </summary>
    private static readonly Regex ProviderIdRegex = new(
        @"\s*(?:id|iⅾ)\s*=\s*([A-Za-z0-9_-]+)",
        RegexOptions.Compiled);

    private static readonly Regex ProviderMetaRegex = new(
        @"^\s*(?:ytch|youtube)\s*=\s*@?[^|_]+(?:\s*[|\-]\s*(?:id|iⅾ)\s*=\s*[A-Za-z0-9_-]+)?\s*[|_]\s*",
        RegexOptions.Compiled);

    /// <summary>
    /// Two surrogate pairs whose low halves fall in DDE6–DDFF are two regional-indicator symbols;
    /// trailing spaces and dashes are consumed with them.
    /// </summary>
    private static readonly Regex FlagEmojiSequenceRegex = new(
        @"^(?<flag>(?:[\uD83C][\uDDE6-\uDDFF]){2})\s*(?:-+\s*)?",
        RegexOptions.Compiled);

    public static (string? CountryCode, string DisplayName) Normalize(string? rawName)
    {
        if (string.IsNullOrWhiteSpace(rawName))
            return (null, AppLocalization.T("profile_default_name"));

        var name = MultiSpaceRegex.Replace(rawName.Trim(), " ");
        var providerId = ExtractProviderId(name);
        name = StripProviderId(name);
        name = ProviderMetaRegex.Replace(name, " ").Trim();

        string? country = null;
        var flagMatch = FlagEmojiSequenceRegex.Match(name);
        if (flagMatch.Success)
        {
            country = FlagCodeFromEmoji(flagMatch.Groups["flag"].Value);
            name = name[flagMatch.Length..].TrimStart();
        }

        // A " | id" tail that ProviderIdRegex missed, such as one without "=", is cut off; a match
        // at position 0 is left alone.
        var idSplit = name.IndexOf(" | id", StringComparison.Ordinal);
        if (idSplit > 0)
            name = name[..idSplit].Trim();

        name = VkEncodingRegex.Replace(name, " ").Trim();

        if (string.IsNullOrWhiteSpace(country))
        {
            var parsed = CountryFlagHelper.ParseProfileName(name);
            country = parsed.CountryCode;
            name = parsed.CleanTitle;
        }
        else
        {
            var parsed = CountryFlagHelper.ParseProfileName(name);
            if (!string.IsNullOrWhiteSpace(parsed.CountryCode))
                country = parsed.CountryCode;
            name = parsed.CleanTitle;
        }

        name = VkEncodingRegex.Replace(name, " ").Trim();
        if (string.IsNullOrWhiteSpace(name))
            name = AppLocalization.T("profile_default_name");

        // The ID is appended after a " · " separator.
        if (!string.IsNullOrWhiteSpace(providerId))
            name += " · " + providerId;

        return (country, name);
    }

    private static string? ExtractProviderId(string value)
    {
        var match = ProviderIdRegex.Match(value);
        if (!match.Success)
            return null;

        return match.Groups[1].Value.Trim();
    }

    /// <summary>The separator left before the ID ("Germany 1 | id=…") goes with it.</summary>
    private static string StripProviderId(string value)
        => ProviderIdRegex.Replace(value, " ").Trim().TrimEnd('|', '-').Trim();

    private static readonly Regex VkEncodingRegex = new(
        @"\s*VK\s+ENCODING\s*-*\s*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex MultiSpaceRegex = new(
        @"\s{2,}",
        RegexOptions.Compiled);

    private static string? FlagCodeFromEmoji(string emoji)
    {
        // Fewer than four UTF-16 units cannot hold two surrogate pairs.
        if (emoji.Length < 4)
            return null;

        Span<char> letters = stackalloc char[2];
        var letterIndex = 0;
        // Example: the German flag is U+1F1E9 U+1F1EA; subtracting 0x1F1E6 gives 3 and 4, so the
        // letters are D and E and the result is "DE".
        for (var i = 0; i < emoji.Length && letterIndex < 2; i++)
        {
            if (!char.IsHighSurrogate(emoji[i]) || i + 1 >= emoji.Length || !char.IsLowSurrogate(emoji[i + 1]))
                continue;

            var codePoint = char.ConvertToUtf32(emoji, i);
            if (codePoint is >= 0x1F1E6 and <= 0x1F1FF)
                letters[letterIndex++] = (char)('A' + (codePoint - 0x1F1E6));

            // Skips the low surrogate just consumed.
            i++;
        }

        return letterIndex == 2 ? new string(letters) : null;
    }
}
