/*
 * Holds one support-chat message and derives an author label and a local-time display string from
 * it.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarteRio.App.Models;

public sealed partial class SupportMessageItem : ObservableObject
{
    public bool IsFromAdmin { get; init; }
    public string Body { get; init; } = string.Empty;
    public bool HasLogs { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    public string Author => IsFromAdmin ? "Alsatro Support" : "You";
    /// <summary>
    /// The "g" format uses the current culture's short date and short time.
    /// </summary>
    public string TimeLabel => CreatedAtUtc.ToLocalTime().ToString("g");
}
