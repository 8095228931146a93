/*
 * Holds a fixed catalog of user-facing error entries keyed by code. Each entry has an area, a
 * title, a cause, ordered remedy steps and the log file to inspect. Find looks up an entry by
 * code, Message turns a code into one line of text, and Log writes detail to the session log and
 * returns that same line. Codes that other code refers to by name are constants, and the catalog
 * entries are built from those same constants, so each constant and its stored code stay equal. An
 * unknown code is not treated as an error: Message returns it unchanged.
 */
namespace GarteRio.App.Services;

/// <summary>
/// Message reads Steps[0], so an entry needs at least one step; every entry in All has one.
/// </summary>
public sealed record ErrorEntry(string Code, string Area, string Title, string Cause, IReadOnlyList<string> Steps, string LogHint)
{
    /// <summary>
    /// For example, an entry with code NET_TIMEOUT gives "COD: NET_TIMEOUT".
    /// </summary>
    public string CodeLabel => "COD: " + Code;
    /// <summary>
    /// Numbers the steps from 1, one per line. For NET_TLS_ERROR this gives "1. Close proxy apps."
    /// and then "2. Check system certificate store." on the next line.
    /// </summary>
    public string StepsText => string.Join(Environment.NewLine, Steps.Select((s, i) => $"{i + 1}. {s}"));
}

public static class ErrorCatalog
{
    /// <summary>
    /// The VPN and DPI entries in All use these constants as their codes, so changing a value here
    /// also changes the code that Find matches.
    /// </summary>
    public const string VpnTunBlocked = "VPN_TUN_BLOCKED";
    public const string VpnLockedFiles = "VPN_LOCKED_FILES";
    public const string ServicesConflict = "VPN_SERVICES_CONFLICT";
    public const string RestartRecommended = "VPN_RESTART_RECOMMENDED";
    public const string VpnServerUnreachable = "VPN_SERVER_UNREACHABLE";
    public const string DpiDriverProblem = "DPI_DRIVER_PROBLEM";
    public const string DpiSignatureInvalid = "DPI_SIGNATURE_INVALID";
    public const string DpiServiceBlocked = "DPI_SERVICE_BLOCKED";
    public const string DpiAccessDenied = "DPI_ACCESS_DENIED";

    /// <summary>Shown as is for a cancelled operation, which is not an error.</summary>
    public const string OperationCancelled = "The operation was cancelled.";

    /// <summary>
    /// Built once when the type is first used. Find returns the first entry with a matching code,
    /// so an entry placed later with the same code would never be returned.
    /// </summary>
    public static IReadOnlyList<ErrorEntry> All { get; } =
    [
        new ErrorEntry("NET_CONN_FAILED", "Network", "Network path blocked", "The system could not reach the target through the selected path.", ["Disable VPN, proxy, DNS changes and firewall rules.", "Retry with TUN for games/launchers."], "Inspect connection-log.txt"),
        new ErrorEntry("NET_DNS_FAILURE", "Network", "DNS resolution failed", "The domain could not be resolved by the active DNS provider.", ["Switch DNS provider.", "Flush DNS and retry.", "Disable VPN or proxy and retry."], "Inspect connection-log.txt"),
        new ErrorEntry("NET_TIMEOUT", "Network", "Network timeout", "The target did not answer before the retry window expired.", ["Retry network engine.", "Check ISP path and VPN conflicts.", "Try another node."], "Inspect connection-log.txt"),
        new ErrorEntry("NET_TLS_ERROR", "Network", "TLS negotiation failed", "The system could not establish a valid TLS connection.", ["Close proxy apps.", "Check system certificate store."], "Inspect connection-log.txt"),
        new ErrorEntry("NET_PING_FAILED", "Network", "Core ping failed", "No sing-box node could answer ping within the expected time.", ["Retry ping.", "Verify config deployment.", "Check firewall rules."], "Inspect connection-log.txt"),
        new ErrorEntry("HUB_UNKNOWN", "Internal", "Unexpected GarteRio error", "An internal GarteRio process failed.", ["Open the detailed log for this area.", "Please report this code.", "Reinstall the latest stable release."], "Inspect error-log.txt"),
        new ErrorEntry("HUB_SERVICE_MISSING", "Internal", "GarteRio Core service missing", "The GarteRio Core service is not installed.", ["Run Repair from the installer or Settings.", "Check package health."], "Inspect connection-log.txt"),
        new ErrorEntry("HUB_SERVICE_FAILED", "Internal", "GarteRio Core service failed", "The GarteRio Core service failed to start or restart.", ["Run Repair from the installer or Settings.", "Check package health.", "Restart Windows and retry."], "Inspect connection-log.txt"),
        new ErrorEntry("HUB_SERVICE_UNREACHABLE", "Internal", "GarteRio Core service unreachable", "The app could not reach the service named pipe.", ["Retry the operation.", "Verify service status."], "Inspect connection-log.txt"),
        new ErrorEntry("HUB_SERVICE_BAD_RESPONSE", "Internal", "GarteRio Core service invalid response", "The service returned an invalid response or unsupported operation.", ["Repair/update the installation."], "Inspect connection-log.txt"),
        new ErrorEntry("HUB_EVENTBUS_FAILED", "Internal", "Event bus failed", "The UI could not subscribe to service notifications.", ["Restart GarteRio."], "Inspect error-log.txt"),
        new ErrorEntry("HUB_READINESS_ELEVATED", "Readiness", "Readiness requires elevation", "A persistent elevated process was detected.", ["Open the detailed log for this area.", "Close the conflicting process.", "Relaunch as a standard user."], "Inspect connection-log.txt"),
        new ErrorEntry("HUB_READINESS_MISSING_COMPONENT", "Readiness", "Missing engine component", "A required engine component is missing.", ["Run smart update.", "Install missing components."], "Inspect connection-log.txt"),
        new ErrorEntry("CORE_BOOT_FAILED", "Core", "Core boot failed", "The engine process could not boot.", ["Start adapter.", "Inspect engine log."], "Inspect core-log.txt"),
        new ErrorEntry("CORE_SELLER_REJECTED", "Core", "Core seller rejected", "The core rejected seller or marker metadata.", ["Stop proxy.", "Regenerate outbound."], "Inspect core-log.txt"),
        new ErrorEntry("CORE_REALITY_INVALID", "Core", "REALITY key invalid", "The REALITY key is malformed.", ["Update subscription."], "Inspect core-log.txt"),
        new ErrorEntry("CORE_PORT_CONFLICT", "Core", "Core port conflict", "A required local port is occupied.", ["Change port.", "Close conflicting process."], "Inspect core-log.txt"),
        new ErrorEntry("CORE_NO_OUTBOUND", "Core", "No outbound selected", "No active outbound is selected.", ["Open the detailed log for this area.", "Select a node."], "Inspect core-log.txt"),
        new ErrorEntry("CONFIG_RENDER_FAILED", "Configuration", "Config render failed", "The GarteRio configuration could not be generated.", ["Close proxy apps."], "Inspect core-log.txt"),
        new ErrorEntry(VpnTunBlocked, "VPN", "TUN adapter blocked", "Windows or an antivirus refused the WinTun driver, or the session is read-only.", ["Allow GarteRio in the antivirus or pause its protection.", "Run GarteRio as administrator.", "Retry in proxy mode."], "Inspect core-log.txt"),
        new ErrorEntry(VpnLockedFiles, "VPN", "Engine files in use", "An engine file is held by another process, often a previous run or an update in progress.", ["Close other VPN and DPI apps.", "Restart GarteRio.", "Restart Windows and retry."], "Inspect core-log.txt"),
        new ErrorEntry(ServicesConflict, "VPN", "Conflicting VPN or DPI software", "Another VPN, proxy or DPI tool is running and holds the network.", ["Close the programs listed in the log.", "Retry the connection."], "Inspect connection-log.txt"),
        new ErrorEntry(RestartRecommended, "VPN", "Windows restart recommended", "The network adapter registry state is stale.", ["Restart Windows.", "Retry the connection."], "Inspect core-log.txt"),
        new ErrorEntry(VpnServerUnreachable, "VPN", "Server unreachable", "The server did not answer or the connection was dropped.", ["Check the internet connection.", "Try another node.", "Retry later."], "Inspect connection-log.txt"),
        new ErrorEntry(DpiDriverProblem, "DPI", "WinDivert driver problem", "The WinDivert packet driver could not be loaded or is missing.", ["Run GarteRio as administrator.", "Close other DPI tools that use WinDivert.", "Update the DPI components."], "Inspect connection-log.txt"),
        new ErrorEntry(DpiSignatureInvalid, "DPI", "Driver signature rejected", "Windows rejected the WinDivert driver signature (error 577).", ["Install the latest Windows updates.", "Turn off test-signing or driver blocking tools.", "Restart Windows and retry."], "Inspect connection-log.txt"),
        new ErrorEntry(DpiServiceBlocked, "DPI", "DPI service blocked", "An antivirus or a read-only session blocked the DPI service.", ["Allow GarteRio in the antivirus or pause its protection.", "Run GarteRio as administrator."], "Inspect connection-log.txt"),
        new ErrorEntry(DpiAccessDenied, "DPI", "Access denied", "GarteRio lacks the rights to start the DPI driver or write its files.", ["Run GarteRio as administrator.", "Check the antivirus quarantine."], "Inspect error-log.txt"),
    ];

    /// <summary>
    /// Scans the list in order and compares with string ==, so matching is case-sensitive. It
    /// returns null for an unknown code or a null code.
    /// </summary>
    public static ErrorEntry? Find(string code) => All.FirstOrDefault(a => a.Code == code);

    public static string Message(string code)
    {
        var entry = Find(code);
        // Uses only the title, the first step and the code. For example, NET_DNS_FAILURE gives
        // "DNS resolution failed. Switch DNS provider. (COD NET_DNS_FAILURE)". An unknown code
        // comes back as given, so callers always have text to show.
        return entry is not null ? $"{entry.Title}. {entry.Steps[0]} (COD {entry.Code})" : code;
    }

    /// <summary>
    /// Lets a caller log and get display text in one call. The session log gets "COD " plus the
    /// code and the detail at error level, even when the code has no catalog entry, and the return
    /// value is the same as Message(code).
    /// </summary>
    public static string Log(string category, string code, string detail)
    {
        AppSessionLog.Instance.Error(category, "COD " + code + ": " + detail);
        return Message(code);
    }
}
