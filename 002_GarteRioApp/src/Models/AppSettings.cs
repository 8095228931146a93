using GarteRio.App.Services;

namespace GarteRio.App.Models;

/// <summary>
/// Mutable settings; property initializers are the defaults a fresh instance starts with, so the
/// defaults that are true start switched on.
/// </summary>
public sealed class AppSettings
{
    public string? BestZapretConfigFileName { get; set; }
    public string? SelectedDpiProfileFileName { get; set; }
    /// <summary>
    /// Starts as an empty list, so a fresh instance never holds null here.
    /// </summary>
    public List<string> CustomServiceUrls { get; set; } = new();
    public string? InstalledEngineTag { get; set; }
    public int BestZapretHttpOk { get; set; }
    public int BestZapretPingOk { get; set; }
    /// <summary>
    /// Nullable, so "no value yet" stays distinct from any real time.
    /// </summary>
    public DateTime? LastBenchmarkUtc { get; set; }
    public bool AutostartEnabled { get; set; }
    public bool AutostartDpiEnabled { get; set; } = true;
    public bool MinimizeToTrayOnClose { get; set; } = true;
    /// <summary>
    /// Режим фильтра per-app: all | include | exclude.
    /// </summary>
    public string VpnAppFilterMode { get; set; } = "all";
    public List<string> VpnAppList { get; set; } = new();
    /// <summary>
    /// Тема интерфейса: dark | graphite | amoled | light | arctic.
    /// </summary>
    public string InterfaceSkin { get; set; } = "dark";

    public bool StartMinimizedToTray { get; set; }
    public bool AutoSelectBestProfile { get; set; } = true;
    public bool DpiGameFilterEnabled { get; set; }
    public bool DpiBypassEnabled { get; set; } = true;
    public bool ProxyEnabled { get; set; }
    public VpnMode VpnMode { get; set; } = VpnMode.SystemProxy;
    public VpnRoutingProfile VpnRoutingProfile { get; set; } = VpnRoutingProfile.RussiaServices;
    public List<string> ProxySubscriptionUrls { get; set; } = new();
    /// <summary>
    /// Один раз мигрирует старые установки с <see cref="VpnMode.SystemProxy"/> по умолчанию.
    /// </summary>
    public bool VpnModeDefaultMigrated { get; set; }
    /// <summary>
    /// База сервера для активации ключей (часто совпадает с HTTPS subscription API).
    /// </summary>
    public string AlsatroApiBaseUrl { get; set; } = ApiDefaults.BaseUrl;

    public bool TgWsProxyEnabled { get; set; }
    /// <summary>
    /// Default comes from the proxy service's constant, so changing it there moves the default
    /// here.
    /// </summary>
    public int TelegramMtprotoPort { get; set; } = TelegramProxyConfigService.DefaultMtprotoPort;
    public string? TelegramMtprotoSecret { get; set; }
    /// <summary>Порт встроенного Telegram/VK SOCKS5 (0 = только MTProto).</summary>
    public int TelegramSocksPort { get; set; }
    public bool AutoUpdateDpiComponents { get; set; } = true;
    public bool AutoUpdateAppEnabled { get; set; }
    public DateTime? LastDpiUpdateCheckUtc { get; set; }
    public DateTime? LastAppUpdateCheckUtc { get; set; }
    public string? LastAppUpdateEtag { get; set; }
    public string? LastKnownLatestAppVersion { get; set; }
    public bool TelegramSetupDialogDismissed { get; set; }
    public bool DpiFirstRunHintDismissed { get; set; }
    /// <summary>
    /// Эксперт-режим (показывает все плашки, подсказки, расширенные метрики и реплики).
    /// По умолчанию выключен — главный UX в "Просто".
    /// </summary>
    public bool UiExpertMode { get; set; }
    /// <summary>
    /// Не предлагать перезапуск с правами администратора при входе в продвинутый режим.
    /// </summary>
    public bool SkipAdminRelaunchPrompt { get; set; }
    /// <summary>
    /// Onboarding показан и закрыт — больше не показываем на старте.
    /// </summary>
    public bool OnboardingDone { get; set; }
    /// <summary>
    /// Выбранный режим на плашке "Просто" (Обход / Прокси / Авто).
    /// </summary>
    public SimpleMode SimpleMode { get; set; }
    /// <summary>
    /// Предпочитаемая страна подключения для режима "Прокси".
    /// </summary>
    public string SimpleServerCountry { get; set; } = "";
}
