using GarteRio.App.Services;

namespace GarteRio.App.Utilities;

/// <summary>
/// Fragments DpiGamesPatchService and DpiGameFilterResolver put into or read from the engine's
/// scripts and flag file. Each append value contains the fragment its Contains guard looks for, so
/// a second patch run adds nothing.
/// </summary>
public static class Phrases
{
    /// <summary>The engine's TCP-only game filter mode word (a switch label: constant, lower case).</summary>
    public const string GameFilterModeTcp = "tcp";

    /// <summary>Empty: the matched indent already ends with ARGS=.</summary>
    public const string SetArgsPrefix = "";

    public const string LegacyIpsetPath = @"%~dp0lists\" + FilesPaths.GamesIpsetLegacy;
    public const string GamesIpsetPath = @"%~dp0lists\" + FilesPaths.IpsetGames;
    public const string ExcludeArgFragment = @"--ipset-exclude=""%~dp0lists\" + FilesPaths.IpsetExcludeUser;
    public const string NewlineAppendExclude = " " + ExcludeArgFragment + "\"";
    public const string RobloxExcludeFragment = @"--hostlist-exclude=""%~dp0lists\" + DpiRobloxListEnhancer.BuiltinDomainsFileName;
    public const string NewlineAppendRobloxExclude = " " + RobloxExcludeFragment + "\"";

    /// <summary>Never matches, so the per-profile rewrite leaves the body as it is.</summary>
    public const string PerProfileGamesExcludePattern = "(?!)";
    public const string PerProfileGamesExcludeReplacement = "";

    public const string NewlineAppendLists = @" --lists-list=""%~dp0lists\""";

    /// <summary>Restores the line-continuation caret stripped before the appends.</summary>
    public const string CarretSuffix = " ^";
}
