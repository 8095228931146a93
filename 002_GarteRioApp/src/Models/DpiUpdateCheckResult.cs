/*
 * Immutable result of one update check, whose Summary text depends on whether UpdateAvailable is
 * set.
 */
using System.Net.Http;
using System.Text.Json;
using GarteRio.Text;

namespace GarteRio.App.Models;

public sealed class DpiUpdateCheckResult
{
    public string? InstalledTag { get; init; }
    public string LatestTag { get; init; } = StringTable.guh();
    public bool UpdateAvailable { get; init; }
    public DateTime CheckedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// When InstalledTag is null, an available update shows a StringTable fallback, while the
    /// up-to-date text shows LatestTag instead.
    /// </summary>
    public string Summary => UpdateAvailable
        ? StringTable.jtn() + LatestTag + StringTable.jto() + (InstalledTag ?? StringTable.ilw()) + StringTable.gth()
        : StringTable.jtm() + (InstalledTag ?? LatestTag) + StringTable.gth();
}
