using System.Net;
using GarteRio.App.Utilities;

namespace GarteRio.App.Services;

/// <summary>
/// Убирает из ipset-файлов движка строки, которые не являются адресом или подсетью (например, домены,
/// попавшие туда в прежних версиях): winws не загружает ipset с такими строками.
/// </summary>
public static class DpiIpsetCleanupService
{
    public static void RemoveLegacyEntries(string engineRoot)
    {
        var lists = Path.Combine(engineRoot, FilesPaths.Lists);
        if (!Directory.Exists(lists))
            return;

        foreach (var file in Directory.EnumerateFiles(lists, "ipset-*.txt", SearchOption.TopDirectoryOnly))
        {
            var lines = File.ReadAllLines(file);
            var kept = lines.Where(line => !DpiListText.IsEntry(line.Trim()) || IsAddressOrSubnet(line.Trim())).ToArray();
            if (kept.Length != lines.Length)
                File.WriteAllLines(file, kept);
        }
    }

    /// <summary>"addr" or "addr/prefix" with a prefix that fits the address family.</summary>
    private static bool IsAddressOrSubnet(string entry)
    {
        var slash = entry.IndexOf('/');
        if (!IPAddress.TryParse(slash < 0 ? entry : entry[..slash], out var address))
            return false;
        var maxPrefix = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128;
        return slash < 0 || (int.TryParse(entry[(slash + 1)..], out var prefix) && prefix >= 0 && prefix <= maxPrefix);
    }
}
