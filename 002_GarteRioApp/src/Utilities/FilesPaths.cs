using GarteRio.App.Services;

namespace GarteRio.App.Utilities;

/// <summary>
/// Folder, file and asset names of the DPI engine (the zapret-discord-youtube layout: lists\,
/// utils\game_filter.enabled, start scripts in the root).
/// </summary>
public static class FilesPaths
{
    public const string Lists = "lists";

    /// <summary>The folder of the game-filter flag file.</summary>
    public const string Utils = "utils";

    public const string GameFilter = "game_filter.enabled";

    /// <summary>set ARGS= lines stand in service.bat, --wf-tcp= lines in general*.bat.</summary>
    public const string StartBatPattern = "*.bat";

    /// <summary>Re-emits the --wf-tcp= line as matched, newline included.</summary>
    public const string StreamLineReplacement = "${indent}${body}";

    public const string IpsetAll = "ipset-all.txt";
    public const string IpsetExcludeUser = "ipset-exclude-user.txt";
    public const string IpsetGames = DpiGamesPatchService.GamesIpset;
    public const string GamesIpsetLegacy = DpiGamesPatchService.GamesIpsetBackup;

    /// <summary>Bootstrap line of an otherwise empty ipset (a TEST-NET-3 address).</summary>
    public const string Placeholder4 = "203.0.113.113/32";

    public const string Websites = "ipset-websites.txt";

    /// <summary>Embedded asset names merged into the user exclude list (DpiExcludeListSync).</summary>
    public const string ListGeneralUser = "Assets.Dpi.list_general_user.txt";
    public const string ListExcludeUser = "Assets.Dpi.list_exclude_user.txt";
    public const string IpsetExclude = "Assets.Dpi.ipset_exclude.txt";
}
