using System;

namespace GarteRio.App.Services;

/// <summary>
/// Данные устройства: OS задаётся приложением, версия и имя ПК берутся из Windows.
/// </summary>
public static class DevicePlatform
{
    public static string Os { get; set; } = "windows";

    /// <summary>
    /// Only the major part is kept; Windows 10 and 11 both report 10 here.
    /// </summary>
    public static int OsMajor => Environment.OSVersion.Version.Major;

    public static string Model => Environment.MachineName;
}
