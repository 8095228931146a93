namespace GarteRio.Installer;

/// <summary>Установленная копия: папка, версия и наличие ярлыка на рабочем столе.</summary>
public sealed record InstalledInfo(string Directory, string Version, bool HasDesktopShortcut);
