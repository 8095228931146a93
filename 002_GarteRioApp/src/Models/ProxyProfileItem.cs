/*
 * Observable row model for one proxy profile, with properties generated by CommunityToolkit from
 * the [ObservableProperty] fields. Ping data flows one way: the PingDisplay text is parsed into
 * PingMs. PingMs is ranked into PingQuality, which sets PingBarsActive and the four bar flags. The
 * partial On...Changed hooks raise PropertyChanged with names taken from StringTable, so bindings
 * to these computed getters refresh when their source fields change.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using GarteRio.Text;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaImageSource = System.Windows.Media.ImageSource;
using MediaPath = System.Windows.Media.Geometry;

namespace GarteRio.App.Models;

public partial class ProxyProfileItem : ObservableObject
{
    private Guid _id;

    /// <summary>
    /// FlagImage has no initializer, so it stays null until it is assigned.
    /// </summary>
    [ObservableProperty] private MediaImageSource _flagImage;

    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isSelected;

    public string PingText
    {
        get
        {
            // Only a positive parsed ping gets the suffix; null, zero or negative values all fall
            // back to StringTable.gws().
            if (PingMs is { } n && n > 0)
                return $"{n}{StringTable.hfd()}";
            return StringTable.gws();
        }
    }

    /// <summary>
    /// Falls back to Name when Subtitle is null, empty or whitespace.
    /// </summary>
    public string RowSubtitle =>
        !string.IsNullOrWhiteSpace(Subtitle) ? Subtitle : Name;

    /// <summary>
    /// Id uses a plain backing field, so setting it raises no PropertyChanged.
    /// </summary>
    public Guid Id
    {
        get => _id;
        set => _id = value;
    }

    /// <summary>
    /// Trim runs on the whole concatenation, so blank leading or trailing parts leave no stray
    /// whitespace at the ends.
    /// </summary>
    public string TitleLine =>
        $"{(IsActive ? StringTable.jst() : StringTable.guh())}{Name}{StringTable.ivw()}{FlowIcon}{StringTable.gts()}{ProtocolEndpointLine}".Trim();

    /// <summary>Пинг в мс (null — нет данных).</summary>
    public int? PingMs
    {
        get
        {
            if (string.IsNullOrWhiteSpace(PingDisplay))
                return null;
            // A StringTable token is removed case-insensitively and the result trimmed before the
            // invariant-culture parse. For example, 120 followed by that token gives 120, while
            // any other non-integer text gives null.
            var raw = PingDisplay.Replace(StringTable.jsu(), StringTable.guh(), StringComparison.OrdinalIgnoreCase).Trim();
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;
        }
    }

    public string PingQuality
    {
        get
        {
            // The two special display values are checked before any parsing, so they decide the
            // quality even though PingMs would be null for them.
            if (PingDisplay.Equals(StringTable.hdi(), StringComparison.OrdinalIgnoreCase))
                return StringTable.jsv();
            if (PingDisplay.Equals(StringTable.iws(), StringComparison.OrdinalIgnoreCase))
                return StringTable.hfe();
            // A negative parsed value passes this check and lands in the first threshold tier.
            if (PingMs is null or 0)
                return StringTable.hfe();
            // Thresholds are inclusive: 100 ms or less gives jsx, 101 to 300 gives jsw, and
            // anything higher gives jsv. For example, 250 falls in the jsw tier, which
            // PingBarsActive maps to 3 bars.
            return PingMs <= 100 ? StringTable.jsx()
                : PingMs <= 300 ? StringTable.jsw()
                : StringTable.jsv();
        }
    }

    /// <summary>Число подсвеченных делений 1..4 (0 — нет данных).</summary>
    public int PingBarsActive =>
        PingQuality switch
        {
            var q when q == StringTable.jsx() => 4,
            var q when q == StringTable.jsw() => 3,
            var q when q == StringTable.jsv() => 1,
            _ => 0,
        };

    /// <summary>
    /// PingBarsActive only yields 4, 3, 1 or 0, so the second bar lights only in the 3- and 4-bar
    /// tiers.
    /// </summary>
    public bool PingBar1Lit => PingBarsActive >= 1;
    public bool PingBar2Lit => PingBarsActive >= 2;
    public bool PingBar3Lit => PingBarsActive >= 3;
    public bool PingBar4Lit => PingBarsActive >= 4;

    /// <summary>
    /// This hook and the ones for FlagEmoji, ProtocolEndpointLine, FlowIcon and IsActive all raise
    /// the same StringTable.jsy() name.
    /// </summary>
    partial void OnNameChanged(string value) => OnPropertyChanged(StringTable.jsy());

    partial void OnFlagEmojiChanged(string value) => OnPropertyChanged(StringTable.jsy());

    partial void OnSubtitleChanged(string value) => OnPropertyChanged(StringTable.jsz());

    /// <summary>
    /// Eight notifications are raised here, because several getters are computed from PingDisplay
    /// and none of them has its own backing field.
    /// </summary>
    partial void OnPingDisplayChanged(string value)
    {
        OnPropertyChanged(StringTable.jta());
        OnPropertyChanged(StringTable.jtb());
        OnPropertyChanged(StringTable.jtc());
        OnPropertyChanged(StringTable.jtd());
        OnPropertyChanged(StringTable.jte());
        OnPropertyChanged(StringTable.jtf());
        OnPropertyChanged(StringTable.jtg());
        OnPropertyChanged(StringTable.gnz());
    }

    partial void OnProtocolEndpointLineChanged(string value) => OnPropertyChanged(StringTable.jsy());

    partial void OnFlowIconChanged(string value) => OnPropertyChanged(StringTable.jsy());

    partial void OnIsActiveChanged(bool value) => OnPropertyChanged(StringTable.jsy());

    [ObservableProperty] private string _name = StringTable.guh();
    [ObservableProperty] private string _flagEmoji = StringTable.hhz();
    [ObservableProperty] private string _countryCode = StringTable.guh();
    [ObservableProperty] private string _countryName = StringTable.gws();
    [ObservableProperty] private string _subtitle = StringTable.guh();
    [ObservableProperty] private string _uri = StringTable.guh();
    [ObservableProperty] private string _protocolTag = StringTable.jth();
    [ObservableProperty] private string _transportTag = StringTable.ixc();
    [ObservableProperty] private string _securityTag = StringTable.iwz();
    [ObservableProperty] private string _host = StringTable.guh();
    [ObservableProperty] private int _port = 443;
    /// <summary>
    /// This default is the same StringTable.gws() text that PingText returns when there is no ping.
    /// </summary>
    [ObservableProperty] private string _pingDisplay = StringTable.gws();
    [ObservableProperty] private string _protocolEndpointLine = StringTable.guh();
    [ObservableProperty] private string _flowIcon = StringTable.ixj();
    [ObservableProperty] private string _detailsLine = StringTable.guh();
}
