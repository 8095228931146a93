namespace GarteRio.App.Services;

/// <summary>
/// Texts of the tray icon (AppTrayService). It sits in this namespace because from here the
/// name Strings would otherwise find the namespace GarteRio.App.Strings first.
/// </summary>
public static class Strings
{
    public const string TrayStatusDpi = "Обход DPI";
    public const string TrayStatusVpn = "VPN";
    public const string TrayStatusTg = "Telegram";
    public const string TrayOpen = "Открыть";
    public const string TrayExit = "Выход";
    public const string TrayDefaultState = "Запуск…";
    public const string TrayStatusSeparator = ": ";
    public const string TrayOk = "работает";
    public const string TrayWait = "подключение…";
    public const string TrayError = "ошибка";
    public const string TrayOff = "выключен";
    public const string TrayChecking = "проверка…";
    public const string TrayStatusChecking = TrayStatusSeparator + TrayChecking;
    public const string TrayNotifyName = ProductBranding.ProductName;
    public const string TrayNotifyPrefix = " — ";
    public const string TrayNotifySep = " · ";
    public const string TrayNotifyTitle = TrayNotifyName + TrayNotifyPrefix;
}
