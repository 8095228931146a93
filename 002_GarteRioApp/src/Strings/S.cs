namespace GarteRio.App.Strings;

/// <summary>
/// Texts of the main window's shell panels (login, Telegram setup).
/// </summary>
public static class S
{
    public const string MainViewIsUnavailable = "Главное окно недоступно.";
    public const string MsgLabel = "Сообщение";
    public const string CheckLoginPasswordOrInternet = "Проверьте логин, пароль и подключение к интернету.";

    /// <summary>
    /// Used only while no setup info exists, when both buttons are disabled; empty, so a stray
    /// click shows MissingTelegramLinkText.
    /// </summary>
    public const string DefaultTelegramConnectUrl = "";

    public const string TgShellNoTelegram = "Прокси для Telegram ещё не настроен.";
    public const string ServerLabelPrefix = "Сервер: ";
    public const string PortLabelPrefix = "Порт: ";
    public const string HostPlaceholder = ServerLabelPrefix + "—";
    public const string PortPlaceholder = PortLabelPrefix + "—";
    public const string SecretPresentLabel = "Секрет: ";
    public const string NoSecretRequiredLabel = "Секрет не нужен";
    public const string TgShellRuntimeRunning = "Прокси для Telegram работает.";
    public const string TgShellRuntimeStopped = "Прокси для Telegram остановлен.";
    public const string TgShellRuntimeHint = "Откройте ссылку в Telegram и подтвердите добавление прокси.";
    public const string MissingTelegramLinkText = "Ссылка для подключения ещё не готова.";
    public const string TelegramShortLabel = "Telegram";
    public const string OpenTelegramFailedPrefix = "Не удалось открыть Telegram: ";
    public const string LinkCopiedText = "Ссылка скопирована.";
    public const string CopyTelegramLinkFailedPrefix = "Не удалось скопировать ссылку: ";
}
