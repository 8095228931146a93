/*
 * Holds one support ticket's summary and builds its list preview from the status label and the
 * last update time.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarteRio.App.Models;

public sealed partial class SupportTicketItem : ObservableObject
{
    public Guid Id { get; init; }
    public string Subject { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string StatusLabel { get; init; } = string.Empty;
    public bool UserUnread { get; init; }
    public bool LogRequested { get; init; }
    public DateTime UpdatedAtUtc { get; init; }
    /// <summary>
    /// The update time is converted from UTC to local time first, so the preview reads like "label
    /// · 5 Mar 14:07".
    /// </summary>
    public string Preview => $"{StatusLabel} · {UpdatedAtUtc.ToLocalTime():d MMM HH:mm}";
}
