using System;
using System.IO;

namespace GarteRio.App.Services;

/// <summary>
/// Случайный GUID HWID — строго один раз при первом обращении, далее из файла в %APPDATA%\GarteRio\device_hwid.txt.
/// Никакого Environment.MachineName / MAC / UUID.
/// </summary>
public static class DeviceHwidService
{
    private static string? _cached;

    public static string GetOrCreate()
    {
        if (!string.IsNullOrEmpty(_cached))
            return _cached!;

        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarteRio");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "device_hwid.txt");
        if (File.Exists(path))
        {
            // A blank or whitespace-only file counts as missing and is overwritten with a new
            // GUID.
            var storedHwid = File.ReadAllText(path).Trim();
            if (!string.IsNullOrEmpty(storedHwid))
            {
                _cached = storedHwid;
                return _cached!;
            }
        }

        // Format "D" gives 36 characters: 32 hex digits in 8-4-4-4-12 groups.
        _cached = Guid.NewGuid().ToString("D");
        File.WriteAllText(path, _cached);
        return _cached!;
    }
}
