namespace GarteRio.App.Models;

/// <summary>
/// Result of a manual check for a newer bundled AlsatroCore build (GitHub Releases).
/// </summary>
public enum DpiUpdateStatus
{
    /// <summary>No check yet, or core could not report a version.</summary>
    Unknown,

    /// <summary>Installed core matches the latest published release.</summary>
    UpToDate,

    /// <summary>A newer release is available and can be downloaded in-app.</summary>
    UpdateAvailable,

    /// <summary>Could not reach GitHub or parse the release.</summary>
    Error
}
