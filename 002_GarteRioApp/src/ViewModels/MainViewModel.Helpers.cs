/*
 * Collects MainViewModel's helper members: fixed timing values, lookup tables naming which bound
 * properties follow which, and small handlers that turn collection, benchmark, test and proxy
 * events into property-change notifications or service calls. Several test reporters all write the
 * same TestProgress text, so the latest report wins. StopServicesAsync and
 * RunProxyDiagnosticsAsync sequence awaited service calls. The closing one-line members wrap
 * existing state as predicates for commands.
 */
using System.Collections.Specialized;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;

namespace GarteRio.App.ViewModels;

public partial class MainViewModel
{
    private static readonly TimeSpan hourlyInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan threeHourInterval = TimeSpan.FromHours(3);
    private static readonly TimeSpan eightSecondDelay = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan twelveHourInterval = TimeSpan.FromHours(12);
    private static readonly TimeSpan halfHourInterval = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Maps a property name to the properties computed from it; keys compare ordinally, so case
    /// must match exactly and duplicate keys throw when the type initializes.
    /// </summary>
    private static readonly Dictionary<string, string[]> dependentPropertyMap = new(StringComparer.Ordinal)
    {
        [StringTable.gqi()] =
        [
            StringTable.hkt(), StringTable.hku(), StringTable.hkv(), StringTable.hie(),
            StringTable.hkw(), StringTable.hkx(), StringTable.hky()
        ],
        [StringTable.gql()] =
        [
            StringTable.hkt(), StringTable.hku(), StringTable.hkv(), StringTable.hkz(),
            StringTable.hla(), StringTable.hlb()
        ],
        [StringTable.hhw()] = [StringTable.hlc()],
        [StringTable.gph()] = [StringTable.hie(), StringTable.hkw(), StringTable.hkx()],
        [StringTable.gpi()] = [StringTable.hld()],
        [StringTable.gpj()] = [StringTable.hkz()],
        [StringTable.gzs()] = [StringTable.hle()],
        [StringTable.grf()] = [StringTable.hlf(), StringTable.hlg()],
        [StringTable.grl()] = [StringTable.hlh()],
        [StringTable.grh()] = [StringTable.hli(), StringTable.hlg()],
        [StringTable.grg()] = [StringTable.hli(), StringTable.hlg()],
        [StringTable.gqb()] =
        [
            StringTable.hlj(), StringTable.hlk(), StringTable.hll(), StringTable.hlm(), StringTable.hln()
        ],
        [StringTable.gsq()] = [StringTable.hlk(), StringTable.hlo()],
        [StringTable.hhy()] = [StringTable.hll(), StringTable.hlm()],
        [StringTable.gqc()] = [StringTable.hkx()],
        [StringTable.gpn()] = [StringTable.hlp(), StringTable.hlq(), StringTable.hiu()],
        [StringTable.gqj()] =
        [
            StringTable.hkt(), StringTable.hku(), StringTable.hkv(), StringTable.hld(), StringTable.hiu()
        ],
        [StringTable.gpo()] = [StringTable.hlr()],
        [StringTable.hjl()] = [StringTable.hls(), StringTable.hlt()],
        [StringTable.gpr()] = [StringTable.hls(), StringTable.hlt()]
    };

    /// <summary>
    /// Property names whose change re-raises the expert-page properties; ordinal comparison like
    /// the map above.
    /// </summary>
    private static readonly HashSet<string> expertPageTriggers = new(StringComparer.Ordinal)
    {
        StringTable.gsc(), StringTable.gqi(), StringTable.gqj(), StringTable.gql(),
        StringTable.gph(), StringTable.gpi(), StringTable.gpj(), StringTable.gpf(),
        StringTable.gqc(), StringTable.gqb(), StringTable.hhw(),
    };

    /// <summary>
    /// Nine fixed target names in a set order; the array is shared by every instance, since it is
    /// static.
    /// </summary>
    private static readonly string[] defaultTargetNames =
    [
        StringTable.hlu(), StringTable.hlv(), StringTable.hlw(),
        StringTable.hlx(), StringTable.hly(), StringTable.hlz(),
        StringTable.hma(), StringTable.hmb(), StringTable.hmc()
    ];

    /// <summary>
    /// Ignores the event details and rebuilds the whole URI array from ProxyProfiles. Add, remove
    /// and reset therefore all leave a full, current snapshot rather than a patched one.
    /// </summary>
    private void OnProxyProfilesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        DpiEnvironmentPreparer.VpnNodeUris = ProxyProfiles.Select(p => p.Uri).ToArray();
    }

    /// <summary>
    /// Any change to the collection, whatever its kind, raises the same two notifications.
    /// </summary>
    private void NotifyProfileDerivedProperties(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(StringTable.hmd());
        OnPropertyChanged(StringTable.hme());
    }

    /// <summary>
    /// With no apps in the list a fixed string replaces the count text. Otherwise the count sits
    /// between two strings, so 3 apps gives hmf() + "3" + gth(). Filter mode and suffix travel as
    /// one argument.
    /// </summary>
    private void WriteSessionReport()
    {
        string mode = VpnMode.ToString();
        string filterMode = settings.VpnAppFilterMode;
        string appsSuffix = settings.VpnAppList.Count <= 0
            ? StringTable.guh()
            : $"{StringTable.hmf()}{settings.VpnAppList.Count}{StringTable.gth()}";
        EnvironmentReport.WriteSessionHeader(mode, filterMode + appsSuffix, settings.InterfaceSkin);
    }

    /// <summary>
    /// Passes true into the shared update check; other callers reach the same method with their own
    /// flag.
    /// </summary>
    private Task CheckAppUpdateSilentlyAsync() => PerformAppUpdateCheckAsync(true);

    private void OpenUpdateShell()
    {
        OpenShell(GarteRio.App.Models.AppShellView.Update);
    }

    private void SetAppUpdateProgress(double value)
    {
        AppUpdateProgress = value;
    }

    private void ReportTestProgress(string text)
    {
        TestProgress = text;
    }

    /// <summary>
    /// Waits a fixed 1.5 seconds before the diagnostics run. The default token passed last means
    /// the run has no cancellation.
    /// </summary>
    private async Task RunProxyDiagnosticsAsync()
    {
        await Task.Delay(1500);
        // LocalProxyPort is passed as the local proxy port; keep it in step with the port the proxy listens
        // on.
        await ProxyDiagnosticsService.RunFullAsync(ProxyEnabled, vpnProxy.IsRunning, LocalProxyPort, vpnProxy.LogFilePath, default);
    }

    /// <summary>
    /// Any value outside the four named states, such as an undefined cast, falls through to gws().
    /// </summary>
    internal static string GetModuleIndicatorText(ModuleIndicatorState state) => state switch
    {
        ModuleIndicatorState.Active => StringTable.hmg(),
        ModuleIndicatorState.Pending => StringTable.hmh(),
        ModuleIndicatorState.Error => StringTable.hmi(),
        ModuleIndicatorState.Idle => StringTable.hmj(),
        _ => StringTable.gws()
    };

    private void ApplyBenchmarkProgress(BenchmarkProgressReport report)
    {
        // Both counts must be present and total above zero, which guards the division. Otherwise
        // percent and ETA stay unchanged.
        if (report.Current is int current && report.Total is int total && total > 0)
        {
            // Capped at 100, so a current past total cannot overshoot; 3 of 10 gives 30.
            DpiBenchmarkPercent = Math.Min(100d, (double)current / total * 100d);
            // Estimates 28 seconds per remaining step, floored at zero: 3 of 10 leaves 7 steps, or
            // 196 seconds.
            int remainingSeconds = Math.Max(0, (total - current) * 28);
            string etaText;
            if (remainingSeconds < 60)
            {
                // Below a minute the seconds show alone, 9 of 10 giving 28. Zero or less, when
                // current has reached total, shows the fixed hmk() text.
                etaText = remainingSeconds <= 0
                    ? StringTable.hmk()
                    : $"{StringTable.hml()}{remainingSeconds}{StringTable.hmm()}";
            }
            else
            {
                // Splits into minutes and leftover seconds: 196 becomes 3 and 16.
                etaText = $"{StringTable.hml()}{remainingSeconds / 60}{StringTable.hmn()}{remainingSeconds % 60}{StringTable.hmm()}";
            }

            DpiBenchmarkEtaText = etaText;
        }

        // A blank or missing message leaves the previous TestProgress in place, even though the
        // percent above may have moved.
        if (!string.IsNullOrWhiteSpace(report.Message))
            TestProgress = report.Message;
    }

    private void ReportTestMessage(string text)
    {
        TestProgress = text;
    }

    private void ClearTestProgress()
    {
        // Resets to a fixed table string rather than null.
        TestProgress = StringTable.guh();
    }

    private void NotifyDpiStateChanged()
    {
        OnPropertyChanged(StringTable.hbj());
        OnPropertyChanged(StringTable.hmo());
        OnPropertyChanged(StringTable.hme());
        OnPropertyChanged(StringTable.hmp());
    }

    private void ReportTestStatus(string text)
    {
        TestProgress = text;
    }

    /// <summary>
    /// The steps run strictly in order, each await finishing before the next begins.
    /// ConfigureAwait(false) lets the later steps resume off the captured context, so nothing after
    /// them here touches bound state.
    /// </summary>
    private async Task StopServicesAsync()
    {
        WindowsSystemProxyService.Restore();
        await vpnProxy.StopAsync().ConfigureAwait(false);
        await VpnRuntimeCleanup.StopOwnedProcessesAsync().ConfigureAwait(false);
    }

    private void ReportTestNote(string text)
    {
        TestProgress = text;
    }

    private async Task ProbeUpstreamsThenRefreshAsync()
    {
        // No cancellation token is given, so the probe runs to completion. The refresh is then
        // sent through WpfUi.Invoke to raise the notifications on the UI side.
        await telegramBridge.ProbeUpstreamsAsync(GetProxyAddress(), CancellationToken.None);
        WpfUi.Invoke(NotifyProxyPropertiesChanged);
    }

    private void NotifyProxyPropertiesChanged()
    {
        OnPropertyChanged(StringTable.hlb());
        OnPropertyChanged(StringTable.hla());
    }

    /// <summary>
    /// String == compares ordinally and is case-sensitive; two null names count as a match.
    /// </summary>
    private bool MatchesSimpleCountry(ProxyProfileItem profile) => profile.CountryName == SimpleServerCountry;

    /// <summary>
    /// Unlike the country match, the app comparison ignores case, so names differing only in case
    /// count as already present.
    /// </summary>
    private bool IsNotInVpnApps(string app) => !VpnApps.Contains(app, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Starting and applying an update share the single CanCheckAppUpdate gate.
    /// </summary>
    private bool CanStartAppUpdate() => CanCheckAppUpdate;

    private bool CanApplyAppUpdate() => CanCheckAppUpdate;

    private bool CanRunDpiHeaderAction() => CanExecuteDpiHeaderAction;

    private bool CanRunDpiUpdateCheck() => CanCheckDpiUpdates;

    private bool CanRunVpnServerRefresh() => CanRefreshVpnServers;

    private bool CanRunProxyPingRefresh() => CanRefreshProxyPings;

    private bool CanRunShellClose() => CanCloseShell;
}
