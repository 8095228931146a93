/*
 * Turns exceptions raised while starting the VPN or the DPI bypass into user-facing messages.
 * Every check first flattens the exception chain into one text of messages, then searches it
 * case-insensitively for known fragments in English and Portuguese. ExplainVpn and ExplainDpi test
 * their rules in a fixed order and return the first match through ErrorCatalog.Log, passing a
 * title, a catalog entry and the raw text. When nothing matches, they fall back to the top
 * exception's Message. The class holds no state, so its methods can be called in any order.
 */
using System.Net.Http;

namespace GarteRio.App.Services;

/// <summary>
/// Converte excecoes tecnicas sugerindo a causa mais provavel e o que fazer.
/// </summary>
public static class WorkEnvironmentErrorHelper
{
    /// <summary>
    /// True when any message in the chain holds one of the listed fragments, or when the top
    /// exception itself is an UnauthorizedAccessException; an inner one counts only through its
    /// message text. Example: an outer "Start failed" wrapping an inner "Acesso negado" gives
    /// "Start failed | Acesso negado", which matches.
    /// </summary>
    public static bool IsTunDriverBlocked(Exception ex)
    {
        var text = Flatten(ex);
        return text.Contains("WinTun", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Access is denied", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Acesso negado", StringComparison.OrdinalIgnoreCase)
            || text.Contains("session is configured", StringComparison.OrdinalIgnoreCase)
            || text.Contains("configurada como somente leitura", StringComparison.OrdinalIgnoreCase)
            || text.Contains("read-only", StringComparison.OrdinalIgnoreCase)
            || text.Contains("somente leitura", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Stop Kaspersky", StringComparison.OrdinalIgnoreCase)
            || text.Contains("pare o Kaspersky", StringComparison.OrdinalIgnoreCase)
            || ex is UnauthorizedAccessException;
    }

    /// <summary>
    /// Works like the TUN check but uses the DPI fragments and has no type test, so a bare "Access
    /// is denied" in any message makes both checks true.
    /// </summary>
    public static bool IsDpiDriverBlocked(Exception ex)
    {
        var text = Flatten(ex);
        return text.Contains("Access is denied", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Acesso negado", StringComparison.OrdinalIgnoreCase)
            || text.Contains("WinDivert", StringComparison.OrdinalIgnoreCase)
            || text.Contains("WinDivert64", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Error 577", StringComparison.OrdinalIgnoreCase)
            || text.Contains("31/hash/windivert64", StringComparison.OrdinalIgnoreCase)
            || text.Contains("read-only", StringComparison.OrdinalIgnoreCase)
            || text.Contains("configurada como somente leitura", StringComparison.OrdinalIgnoreCase)
            || text.Contains("0x80070005", StringComparison.OrdinalIgnoreCase)
            || text.Contains("windivert.sys", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Erros tipicos do VPN (TUN/WinTun, arquivos em uso, conflitos, antivirus).
    /// </summary>
    public static string ExplainVpn(Exception ex)
    {
        var raw = Flatten(ex);

        // This rule is tested first, so an access-denied text is reported as a blocked TUN driver
        // even when it also mentions files in use.
        if (IsTunDriverBlocked(ex))
            return ErrorCatalog.Log(
                "Falha ao iniciar o VPN",
                ErrorCatalog.VpnTunBlocked,
                raw);

        if (ContainsAny(raw, "File is current in use", "Fail on MoveFileEx", "wintun.old.dll", "WinDivert64.old.dll", "4294967282"))
            return ErrorCatalog.Log(
                "Falha ao iniciar o VPN",
                ErrorCatalog.VpnLockedFiles,
                raw);

        // Reached only when neither earlier rule matched; the detected conflicts are appended to
        // the raw text on a new line, joined with ", ".
        var conflicts = EnvironmentReport.DetectConflicts();
        if (conflicts.Count > 0)
            return ErrorCatalog.Log(
                "Falha ao iniciar o VPN",
                ErrorCatalog.ServicesConflict,
                raw + Environment.NewLine + string.Join(", ", conflicts));

        if (ContainsAny(raw, "registry key", "regkey", "32767", "0x7fff"))
            return ErrorCatalog.Log(
                "Falha ao iniciar o VPN",
                ErrorCatalog.RestartRecommended,
                raw);

        // An unmatched error returns only the top exception's message, not the flattened chain,
        // and is not passed to ErrorCatalog.Log.
        return ex.Message;
    }

    /// <summary>
    /// Stops at the first needle found case-insensitively; with no needles it returns false.
    /// </summary>
    private static bool ContainsAny(string text, params string[] needles)
    {
        return needles.Any(needle => text.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Erros de WinDivert/DPI Bypass.
    /// </summary>
    public static string ExplainDpi(Exception ex)
    {
        var raw = Flatten(ex);

        // Tested first and with the bare "577" fragment, so any text containing those digits is
        // reported as an invalid signature before any access check runs.
        if (raw.Contains("Error 577", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("31/hash/windivert64", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("577", StringComparison.OrdinalIgnoreCase))
            return ErrorCatalog.Log(
                "Falha ao iniciar o bypass DPI",
                ErrorCatalog.DpiSignatureInvalid,
                raw);

        // The Portuguese access-denied text matches on its own, while the English one also needs
        // one of the listed hint words; an English denial without a hint falls through to the
        // later rules.
        if (raw.Contains("Acesso negado", StringComparison.OrdinalIgnoreCase)
            || (raw.Contains("Access is denied", StringComparison.OrdinalIgnoreCase)
                && (raw.Contains("kaspersky", StringComparison.OrdinalIgnoreCase)
                    || raw.Contains("read-only", StringComparison.OrdinalIgnoreCase)
                    || raw.Contains("somente leitura", StringComparison.OrdinalIgnoreCase))))
            return ErrorCatalog.Log(
                "Falha ao iniciar o bypass DPI",
                ErrorCatalog.DpiServiceBlocked,
                raw);

        // "drivers" also matches ordinary folder paths, so any text mentioning such a folder stops
        // at this rule.
        if (raw.Contains("WinDivert", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("WinDivert64", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("windivert.dll", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("drivers", StringComparison.OrdinalIgnoreCase))
            return ErrorCatalog.Log(
                "Falha ao iniciar o bypass DPI",
                ErrorCatalog.DpiDriverProblem,
                raw);

        if (raw.Contains("0x80070005", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("windivert.sys", StringComparison.OrdinalIgnoreCase)
            || raw.Contains("windivert", StringComparison.OrdinalIgnoreCase))
            return ErrorCatalog.Log(
                "Falha ao iniciar o bypass DPI",
                ErrorCatalog.DpiAccessDenied,
                raw);

        return ex.Message;
    }

    public static string ExplainGeneric(Exception ex)
    {
        // Cancellation is tested before the HTTP case and returns a fixed catalog message without
        // going through ErrorCatalog.Log.
        if (ex is TaskCanceledException or OperationCanceledException)
            return ErrorCatalog.OperationCancelled;

        // Only the top exception's type is tested; an HttpRequestException wrapped inside another
        // exception falls through to ex.Message.
        if (ex is HttpRequestException)
            return ErrorCatalog.Log(
                "Falha de comunicacao",
                ErrorCatalog.VpnServerUnreachable,
                Flatten(ex));

        if (ex is UnauthorizedAccessException)
            return ErrorCatalog.Log(
                "Falha de permissao",
                ErrorCatalog.DpiAccessDenied,
                Flatten(ex));

        return ex.Message;
    }

    /// <summary>
    /// Walks from the given exception down through InnerException, skips null or whitespace
    /// messages and joins the rest with " | "; a null exception yields an empty string. Example:
    /// "A" wrapping "" wrapping "B" gives "A | B".
    /// </summary>
    private static string Flatten(Exception? ex)
    {
        var parts = new List<string>();
        for (var current = ex; current != null; current = current.InnerException)
        {
            if (!string.IsNullOrWhiteSpace(current.Message))
                parts.Add(current.Message);
        }

        return string.Join(" | ", parts);
    }
}
