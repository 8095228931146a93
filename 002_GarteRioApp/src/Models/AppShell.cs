/*
 * Declares three enums of named values; in each, the first member equals zero, so it is the
 * default value.
 */
namespace GarteRio.App.Models;

public enum AppShellView
{
    None,
    Settings,
    Account,
    Support,
    Renewal,
    Update,
    Login,
    LinkDevice,
    ServiceLinks,
    TelegramSetup,
    Auth,
    Help
}

public enum AppToastKind
{
    Info,
    Success,
    Warning,
    Error
}

public enum AppUpdateStatusKind
{
    None,
    Checking,
    UpToDate,
    Available,
    Error
}
