/*
 * Observable row for one config variant in a benchmark ranking. It holds counters, flags and a
 * plain BenchmarkScore from which status texts are computed. Setting BenchmarkScore raises no
 * PropertyChanged, so those texts refresh only when something else notifies.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GarteRio.Text;

namespace GarteRio.App.Models;

public partial class ZapretConfigRankItem : ObservableObject
{
    [ObservableProperty] private int _variantIndex;
    [ObservableProperty] private string _displayName = StringTable.guh();
    [ObservableProperty] private string _fileName = StringTable.guh();
    [ObservableProperty] private int _httpOk;
    [ObservableProperty] private int _httpErr;
    [ObservableProperty] private int _pingOk;
    [ObservableProperty] private bool _isBest;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _scoreSummary = StringTable.guh();

    /// <summary>
    /// Three states: no score yet, at least one critical check failed, or all critical checks
    /// passed.
    /// </summary>
    public string CriticalState =>
        BenchmarkScore is null ? StringTable.gyq() :
        !BenchmarkScore.AllCriticalPassed ? StringTable.jti() :
        StringTable.hek();

    /// <summary>
    /// No score or a zero total gives the fallback text; otherwise it shows passed, then a
    /// separator, then the total.
    /// </summary>
    public string UserSitesText =>
        BenchmarkScore is not { UserTargetsTotal: > 0 } score
            ? StringTable.gws()
            : $"{score.UserTargetsPassed}{StringTable.jtj()}{score.UserTargetsTotal}";

    /// <summary>
    /// Reads the score's HttpOk and HttpError, not this item's counters. For example, 7 and 3 give
    /// 7, a separator, then 10.
    /// </summary>
    public string ResultText => BenchmarkScore is not { } score || score.HttpOk + score.HttpError <= 0
        ? StringTable.gws()
        : $"{score.HttpOk}{StringTable.jtj()}{score.HttpOk + score.HttpError}";

    public StandardBenchmarkResult? BenchmarkScore { get; set; }

    public string ComboDisplayName => IsBest
        ? DisplayName + StringTable.jtk()
        : DisplayName;

    /// <summary>
    /// Both hooks raise one shared StringTable name, and ComboDisplayName reads both DisplayName
    /// and IsBest.
    /// </summary>
    partial void OnDisplayNameChanged(string value) => OnPropertyChanged(StringTable.jtl());

    partial void OnIsBestChanged(bool value) => OnPropertyChanged(StringTable.jtl());
}
