/*
 * Maps the first line of the game-filter file in the engine's utils folder to a pair of TCP and
 * UDP port ranges.
 */
using System.IO;
using System.Linq;
using GarteRio.App.Utilities;
using IOPath = System.IO.Path;

namespace GarteRio.App.Services;

public static class DpiGameFilterResolver
{
    public const string GameTcpPorts = "1024-65535";
    public const string GameUdpPorts = "1024-49999";

    private const string GameFilterSentinel = "12";

    public static (string TcpPorts, string UdpPorts) Resolve(string engineRoot)
    {
        string filter = IOPath.Combine(engineRoot, FilesPaths.Utils, FilesPaths.GameFilter);
        // Without the file, game filtering is off, so both sides get only the HTTP/HTTPS ports.
        if (!File.Exists(filter))
            return (TcpPorts.HttpHttps, TcpPorts.HttpHttps);

        string mode = File.ReadAllLines(filter).FirstOrDefault()?.Trim() ?? string.Empty;
        // The text is trimmed and lower-cased before matching. An empty file or any unrecognised
        // text falls to the last arm and opens both game ranges, TCP 1024-65535 and UDP
        // 1024-49999.
        return mode.ToLowerInvariant() switch
        {
            Phrases.GameFilterModeTcp => (GameTcpPorts, TcpPorts.HttpHttps),
            GameFilterSentinel => (TcpPorts.HttpHttps, GameUdpPorts),
            _ => (GameTcpPorts, GameUdpPorts),
        };
    }
}
