using System.Globalization;

namespace GarteRio.App.Services;

/// <summary>
/// Key-to-text lookup for the service, check and log texts. AppLocalization, Loc and
/// LocalizedText are the same lookup under other names and forward here.
/// </summary>
public static class AppText
{
    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        ["LabelPingProbe"] = "пинг: ",
        ["ServiceStatusChecking"] = "Проверка…",
        // The app's usual "no value" mark. QuickPingAsync returns it for an empty host, and
        // ServiceTester compares with it, so it must never look like a latency.
        ["ServicePlaceholderDash"] = "—",
        ["DetailCurlNotFoundProbe"] = "curl не найден, HTTP-проверка пропущена",
        ["ServiceNoHttpProbe"] = "без HTTP-проверки",
        ["PingFail"] = "нет ответа",
        ["PingMs"] = "мс",
        ["ServiceStatusSkipped"] = "Пропущено",
        ["DetailCurlNotFoundNoDpi"] = "curl не найден, DPI-проверка недоступна",
        ["ServiceStatusNoAccess"] = "Нет доступа",
        ["ServiceStatusAccessible"] = "Доступен",
        ["ServiceStatusUnknown"] = "Неизвестно",
        ["ServiceProbeProgress"] = "Проверка {0} из {1}…",
        ["SingBoxTunExeMissing"] = "sing-box.exe не найден после установки.",
        ["GuiLogTagProtection"] = "TUN",
        ["SingBoxTunStartingMessage"] = "Запуск sing-box в режиме TUN…",
        ["SingBoxTunStartFailed"] = "Не удалось запустить sing-box.",
        ["SingBoxTunExitedUnexpectedly"] = "sing-box неожиданно завершился при запуске.",
        ["SingBoxTunExitedDetail"] = "sing-box завершился при запуске. Журнал:\n",
        ["SingBoxTunRunningMessage"] = "sing-box в режиме TUN запущен.",
        ["SingBoxTunStoppingMessage"] = "Остановка sing-box (TUN).",
        // The channel of sing-box output is the process name the diagnostics look for.
        ["GuiLogSingBox"] = Tr.DiagLog.ProcSingBox,
        // Not a message: the one VLESS security value left after none, tls and reality (tier 2
        // in SubscriptionCuration.Tier, which compares it with the lower-cased link value).
        ["SubscriptionTierTwoSecurity"] = "xtls",
        ["err_grpc_transport"] = "Транспорт gRPC не поддерживается. Выберите другой сервер.",
        // The name of a server with a blank title; ResolveProfileName (MainViewModel.ViewState.cs) gives a
        // link that is not a URI the same name.
        ["profile_default_name"] = "Сервер",
        ["AccessRights"] = "Недостаточно прав для копирования wintun.dll. Запустите GarteRio от имени администратора.",
    };

    /// <summary>
    /// The text for the key; an unknown key gives the fallback, or the key itself.
    /// </summary>
    public static string Get(string key, string? fallback = null)
        => Texts.TryGetValue(key, out var text) ? text : fallback ?? key;

    public static string Format(string key, params object?[] args)
        => string.Format(CultureInfo.CurrentCulture, Get(key), args);
}

public static class AppLocalization
{
    public static string T(string key) => AppText.Get(key);
}

public static class Loc
{
    public static string Tr(string key, string fallback) => AppText.Get(key, fallback);
}

public static class LocalizedText
{
    public static string AccessRights => AppText.Get(nameof(AccessRights));
}
