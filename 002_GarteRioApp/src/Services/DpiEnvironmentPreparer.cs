using GarteRio.App.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using IOPath = System.IO.Path;

namespace GarteRio.App.Services;

public static class DpiEnvironmentPreparer
{
    /// <summary>
    /// Order matters. The list files must exist before the cleanup, enhancers, exclude sync and
    /// harmonizer edit them. The games patch reads the games list written earlier. The TCP timestamps
    /// command and the WinDivert service stop run last.
    /// </summary>
    public static void EnsureReady(string engineRoot)
    {
        EnsureListFiles(engineRoot);
        DpiIpsetCleanupService.RemoveLegacyEntries(engineRoot);
        DpiRobloxListEnhancer.EnsureRobloxDomains(engineRoot);
        DpiYoutubeListEnhancer.EnsureYoutubeDomains(engineRoot);
        DpiDiscordListEnhancer.EnsureDiscordDomains(engineRoot);
        DpiExcludeListSync.EnsureAllExcluded(engineRoot);
        DpiListHarmonizer.Harmonize(engineRoot);
        DpiDiscordVoicePatchService.Apply(engineRoot);
        DpiGamesPatchService.Apply(engineRoot);
        DpiHiddenLauncher.EnableTcpTimestamps();
        DpiHiddenLauncher.StopWinDivertServices(engineRoot);
    }
    /// <summary>
    /// These markers must stay byte-for-byte stable. The sync finds and strips the old block by
    /// matching trimmed lines against them exactly, so changing them would leave an orphaned block
    /// behind.
    /// </summary>
    private const string VpnNodesBeginTag = "# alsatro-vpn-nodes (auto)";
    private const string VpnNodesEndTag = "# alsatro-vpn-nodes end";

    /// <summary>
    /// Set this before EnsureReady runs. When it is empty, any existing node block is removed and
    /// no new one is written.
    /// </summary>
    public static IReadOnlyList<string> VpnNodeUris { get; set; } = [];

    private static void EnsureListFiles(string engineRoot)
    {
        // Each bootstrap line is written only when its file is missing, so user edits to an
        // existing file are kept.
        string lists = IOPath.Combine(engineRoot, FilesPaths.Lists);
        Directory.CreateDirectory(lists);

        EnsureFile(IOPath.Combine(lists, FilesPaths.Websites), "# alsatro-routes");
        // Runs after EnsureFile, so the file always exists at this point, even on first run.
        SyncVpnNodeIpsToList(IOPath.Combine(lists, FilesPaths.Websites));
        EnsureFile(IOPath.Combine(lists, FilesPaths.IpsetAll), FilesPaths.Placeholder4);
        EnsureFile(IOPath.Combine(lists, FilesPaths.IpsetExcludeUser), FilesPaths.Placeholder4);
    }

    /// <summary>
    /// Syncs resolved IPv4 addresses of the configured VPN node hosts into the websites list as /32 entries.
    /// </summary>
    private static void SyncVpnNodeIpsToList(string websitesPath)
    {
        // Any failure leaves the websites file untouched, or partly written if WriteAllLines
        // itself throws. Startup continues either way.
        try
        {
            // The ordinal SortedSet drops duplicate IPs when several URIs share a host. It also
            // keeps the block order stable across runs.
            var ipsToAdd = new SortedSet<string>(StringComparer.Ordinal);
            foreach (string uri in VpnNodeUris)
            {
                // Null, blank, relative or host-less URIs are skipped silently.
                if (!Uri.TryCreate(uri?.Trim(), UriKind.Absolute, out Uri? parsed) || string.IsNullOrWhiteSpace(parsed.Host))
                    continue;

                // Direct IP address in the URI
                if (IPAddress.TryParse(parsed.Host, out IPAddress? directIp))
                {
                    // A literal IP is kept whatever its family, as that one address (/32 or
                    // /128). Only resolved names are filtered to IPv4.
                    ipsToAdd.Add($"{directIp}/{(directIp.AddressFamily == AddressFamily.InterNetwork ? 32 : 128)}");
                    continue;
                }

                // Resolve hostname → add IPv4 addresses
                try
                {
                    foreach (IPAddress addr in Dns.GetHostAddresses(parsed.Host))
                    {
                        if (addr.AddressFamily == AddressFamily.InterNetwork)
                            ipsToAdd.Add($"{addr}/32");
                    }
                }
                catch { /* DNS unavailable — skip this host */ }
            }

            // Read existing lines, strip old VPN node block
            var preserved = new List<string>();
            // An unterminated begin tag drops every line after it.
            bool inBlock = false;
            foreach (string line in File.Exists(websitesPath) ? File.ReadAllLines(websitesPath) : Array.Empty<string>())
            {
                if (line.Trim() == VpnNodesBeginTag) { inBlock = true; continue; }
                if (line.Trim() == VpnNodesEndTag)   { inBlock = false; continue; }
                if (!inBlock) preserved.Add(line);
            }

            // The block is written only when at least one IP was found, so a total DNS failure
            // removes the previous block.
            if (ipsToAdd.Count > 0)
            {
                preserved.Add(VpnNodesBeginTag);
                preserved.AddRange(ipsToAdd);
                preserved.Add(VpnNodesEndTag);
            }

            File.WriteAllLines(websitesPath, preserved);
        }
        catch { /* best-effort — don't block startup */ }
    }

    private static void EnsureFile(string path, string bootstrap)
    {
        if (!File.Exists(path))
            File.WriteAllText(path, bootstrap + Environment.NewLine);
    }
}
