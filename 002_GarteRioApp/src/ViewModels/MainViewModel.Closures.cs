/*
 * Groups the helper objects and methods MainViewModel uses to carry state into callbacks:
 * predicates that match rank items or proxy profiles, actions that rebuild or refresh the DPI
 * profile rank list and raise change notifications, and setters for ping and status text.
 * ConnectDiagnostics runs the connect steps for the Telegram bridge, the DPI engine and the VPN
 * proxy. Each step reports through a shared IProgress and records its failure in a per-feature
 * error-detail field. Rank-list updates are handed to WpfUi.Invoke, and a timed loop advances the
 * DPI update-check progress until it ends or is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarteRio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
	/// <summary>
	/// Matches rank items by exact, case-sensitive FileName equality. A null TargetFileName matches
	/// only items whose FileName is also null.
	/// </summary>
	private sealed class ProfileMatchClosure
	{
		public string? TargetFileName;

		internal bool MatchesFileName(ZapretConfigRankItem item)
		{
			return item.FileName == TargetFileName;
		}
	}

	private sealed class BenchmarkRefreshClosure
	{
		public MainViewModel Owner = null!;

		public bool forceReload;

		internal void Run()
		{
			// Rebuilds ProfileRanks from the engine's runtime root, then raises three change
			// notifications so bindings reread the values derived from the list. SyncDpiSelection
			// runs last, so the selection is resolved against the rebuilt items.
			DpiVariantListHelper.PopulateFromEngine(Owner.dpiRuntimeRoot, Owner.ProfileRanks, forceReload);
			Owner.OnPropertyChanged(StringTable.hmd());
			Owner.OnPropertyChanged(StringTable.hmp());
			Owner.OnPropertyChanged(StringTable.hmo());
			Owner.SyncDpiSelection();
		}
	}

	private sealed class ProfileRanksReplacer
	{
		public MainViewModel ViewModel = null!;

		public IReadOnlyList<ZapretConfigRankItem> NewRanks = null!;

		internal void Apply()
		{
			// Replaces the contents in place rather than swapping the collection, so existing
			// bindings to ProfileRanks stay attached. Selection is synced only after every new
			// item has been added.
			ViewModel.ProfileRanks.Clear();
			foreach (ZapretConfigRankItem item in NewRanks)
			{
				ViewModel.ProfileRanks.Add(item);
			}
			ViewModel.OnPropertyChanged(StringTable.hmd());
			ViewModel.OnPropertyChanged(StringTable.hme());
			ViewModel.SyncDpiSelection();
		}
	}

	private sealed class ErrorToastContext
	{
		public string? Text;

		public MainViewModel ViewModel = null!;

		internal void Apply()
		{
			// Sets only TestProgress; StatusText is left untouched.
			ViewModel.TestProgress = Text;
		}
	}

	private sealed class ProbeContext
	{
		public string? TargetFileName;

		internal bool Matches(ZapretConfigRankItem item)
		{
			return item.FileName == TargetFileName;
		}
	}

	private sealed class ProxyProfileContext
	{
		public ProxyProfileItem Profile = null!;

		internal bool Matches(VlessProfile profile)
		{
			return profile.Id == Profile.Id;
		}
	}

	private sealed class ProfileSwitchGate
	{
		public SemaphoreSlim Gate = null!;

		internal async Task MeasurePingAsync(ProxyProfileItem profile)
		{
			// Waits on the shared semaphore, so concurrent pings never exceed its count. The
			// finally block releases the slot even when the ping throws, so a failed ping cannot
			// block the ones after it.
			await Gate.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
			try
			{
				await MeasureProxyPingAsync(profile).ConfigureAwait(continueOnCapturedContext: false);
			}
			finally
			{
				Gate.Release();
			}
		}
	}

	private sealed class PingDisplayUpdater
	{
		public ProxyProfileItem Profile = null!;

		public string? displayText;

		internal void SetPlaceholder()
		{
			Profile.PingDisplay = StringTable.gws();
		}

		internal void SetText()
		{
			Profile.PingDisplay = displayText;
		}
	}

	private sealed class ProgressForwarder
	{
		public MainViewModel ViewModel = null!;

		public IProgress<string>? Progress;

		internal void ForwardReport(string text)
		{
			// Reports are forwarded only while proxyStartStatus is non-null, that is, only during
			// the proxy start window in ConnectProxyAsync. Reports that arrive after it is cleared
			// are dropped.
			if (ViewModel.proxyStartStatus == null)
			{
				return;
			}
			// Keeps the latest report in proxyStartStatus and mirrors it to both status
			// properties, then passes it on to the optional outer progress.
			ViewModel.proxyStartStatus = text;
			ViewModel.ProxyStatusText = text;
			ViewModel.StatusText = text;
			Progress?.Report(text);
		}
	}

	private sealed class ConnectDiagnostics
	{
		public MainViewModel ViewModel = null!;

		public IProgress<string> Progress = null!;

		internal void ReportStatus(string text)
		{
			// Shows the same text in TestProgress and StatusText and also writes it to the session
			// log.
			ViewModel.TestProgress = text;
			ViewModel.StatusText = text;
			AppSessionLog.Instance.Info(StringTable.jux(), text);
		}

		/// <summary>
		/// Each Connect method returns null when its feature is off or succeeded. Otherwise it
		/// returns a prefixed explanation and also stores the explanation in its error-detail field.
		/// </summary>
		internal async Task<string?> ConnectTelegramAsync()
		{
			// A disabled feature clears its error detail, so an earlier failure is not shown
			// again.
			if (!ViewModel.TgWsProxyEnabled)
			{
				ViewModel.telegramErrorDetail = null;
				return null;
			}
			try
			{
				Progress.Report(StringTable.hbf());
				ViewModel.TelegramStatusText = StringTable.hbf();
				await ViewModel.StartTelegramBridgeAsync(Progress, CancellationToken.None);
				return null;
			}
			catch (Exception ex)
			{
				ViewModel.telegramErrorDetail = ExplainError(ex);
				AppSessionLog.Instance.Error(StringTable.hbx(), ViewModel.telegramErrorDetail);
				return StringTable.hcp() + ViewModel.telegramErrorDetail;
			}
		}

		internal async Task<string?> ConnectDpiAsync()
		{
			if (!ViewModel.DpiBypassEnabled)
			{
				ViewModel.dpiErrorDetail = null;
				return null;
			}
			try
			{
				try
				{
					// A failure to prepare the engine is tolerated when at least one profile is
					// already discovered. In that case the existing RuntimeRoot is reused and the
					// error is only reported as progress. With zero profiles the filter is false,
					// and the exception reaches the outer catch.
					ViewModel.dpiRuntimeRoot = await ViewModel.dpiEngine.EnsureReadyAsync(Progress, CancellationToken.None);
				}
				catch (Exception ex) when (ViewModel.dpiEngine.DiscoverProfiles().Count > 0)
				{
					ViewModel.dpiRuntimeRoot = ViewModel.dpiEngine.RuntimeRoot;
					Progress.Report(ExplainError(ex));
				}
				// Keeps the previous EngineVersion when no installed version can be read.
				ViewModel.EngineVersion = ViewModel.ReadInstalledEngineVersion() ?? ViewModel.EngineVersion;
				ViewModel.InitializeRuntimeRoot();
				string profileFile = ViewModel.GetEffectiveDpiProfile();
				// Without an effective profile there is nothing to start. The exception becomes
				// the DPI error detail in the catch below.
				if (string.IsNullOrEmpty(profileFile))
				{
					throw new InvalidOperationException(StringTable.GetCachedString2729());
				}
				// On first use, the effective profile is saved as the selected one and the UI
				// selection is synced to match it.
				if (!string.IsNullOrEmpty(profileFile) && string.IsNullOrEmpty(ViewModel.settings.SelectedDpiProfileFileName))
				{
					ViewModel.settings.SelectedDpiProfileFileName = profileFile;
					await ViewModel.appSettingsStore.SaveAsync(ViewModel.settings);
					ViewModel.SyncDpiSelection();
				}
				DpiEnvironmentPreparer.EnsureReady(ViewModel.dpiRuntimeRoot);
				DpiGameFilterService.Apply(ViewModel.dpiRuntimeRoot, ViewModel.DpiGameFilterEnabled);
				Progress.Report(StringTable.GetCachedString2730() + ViewModel.BestProfileSummary + StringTable.kmq());
				ViewModel.DpiStatusText = StringTable.hbc();
				using CancellationTokenSource startTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(90.0));
				await ViewModel.dpiEngine.PrepareLaunchAsync(startTimeout.Token);
				await ViewModel.dpiEngine.StartProfileAsync(ViewModel.dpiRuntimeRoot, profileFile, startTimeout.Token);
				await ViewModel.dpiEngine.WaitUntilRunningAsync(startTimeout.Token);
				ViewModel.dpiErrorDetail = null;
				AppSessionLog.Instance.Info(StringTable.hbv(), StringTable.GetCachedString2731() + profileFile);
				return null;
			}
			catch (Exception ex)
			{
				ViewModel.dpiErrorDetail = ExplainError(ex);
				AppSessionLog.Instance.Error(StringTable.hbv(), ViewModel.dpiErrorDetail);
				return StringTable.hcn() + ViewModel.dpiErrorDetail;
			}
		}

		internal async Task<string?> ConnectProxyAsync()
		{
			// Turning the proxy off also stops subscription refresh and the VPN core.
			if (!ViewModel.ProxyEnabled)
			{
				ViewModel.vpnErrorDetail = null;
				ViewModel.CancelProxySubscriptionRefresh();
				await ViewModel.StopVpnCoreAsync(false);
				return null;
			}
			try
			{
				// A missing or blank URI goes to the catch path, which stops the proxy and
				// restores the Windows proxy settings.
				if (ViewModel.SelectedProxy == null || string.IsNullOrWhiteSpace(ViewModel.SelectedProxy.Uri))
				{
					throw new InvalidOperationException(StringTable.jvj());
				}
				Progress.Report(StringTable.ily() + ViewModel.SelectedProxy.Name + StringTable.gtu());
				ViewModel.ProxyStatusText = StringTable.GetCachedString2732();
				using CancellationTokenSource startupCts = new CancellationTokenSource(TimeSpan.FromSeconds(75.0));
				// A non-null proxyStartStatus opens the window in which ProgressForwarder accepts
				// reports. It is closed right after startup returns, and again in the catch block.
				ViewModel.proxyStartStatus = StringTable.jvl() + ViewModel.SelectedProxy.Name + StringTable.gtu();
				var (started, vpnMode) = await ViewModel.StartVpnWithProgressAsync(ViewModel.SelectedProxy.Uri, ViewModel.CreateProgressReporter(Progress), startupCts.Token);
				ViewModel.proxyStartStatus = null;
				// Startup counts as successful only if it returned true and the proxy still
				// reports running.
				if (!started || !ViewModel.vpnProxy.IsRunning)
				{
					throw new InvalidOperationException(StringTable.GetCachedString2733());
				}
				ViewModel.vpnErrorDetail = null;
				if (vpnMode == VpnMode.SystemProxy)
				{
					WindowsSystemProxyService.EnableMixedProxy(StringTable.hay(), LocalProxyPort);
					// Inside this branch vpnMode is always SystemProxy, so the hint depends only
					// on the view model's VpnMode.
					ViewModel.ProxyHint = ((ViewModel.VpnMode == VpnMode.SystemProxy && vpnMode == VpnMode.SystemProxy) ? StringTable.GetCachedString2735() : StringTable.GetCachedString2734());
				}
				else
				{
					ViewModel.ProxyHint = StringTable.GetCachedString2736();
				}
				string message;
				if (vpnMode != VpnMode.SystemProxy)
				{
					message = StringTable.GetCachedString2737() + ViewModel.vpnProxy.EngineTag;
				}
				else
				{
					message = $"{StringTable.GetCachedString2738()}{LocalProxyPort}{StringTable.GetCachedString2739()}{ViewModel.vpnProxy.EngineTag}";
				}
				AppSessionLog.Instance.Info(StringTable.jit(), message);
				ViewModel.StartProxySubscriptionRefresh();
				return null;
			}
			catch (Exception ex)
			{
				// Undoes the partial start: clears the start window, cancels refresh, stops the
				// proxy and restores the Windows proxy settings. It then shows the error as the
				// hint and switches MainTabIndex to 1.
				ViewModel.proxyStartStatus = null;
				ViewModel.CancelProxySubscriptionRefresh();
				await ViewModel.vpnProxy.StopAsync();
				WindowsSystemProxyService.Restore();
				ViewModel.vpnErrorDetail = ExplainError(ex);
				ViewModel.ProxyHint = ViewModel.vpnErrorDetail;
				AppSessionLog.Instance.Error(StringTable.jit(), ViewModel.vpnErrorDetail);
				ViewModel.MainTabIndex = 1;
				return StringTable.hco() + ViewModel.vpnErrorDetail;
			}
		}
	}

	private sealed class DispatcherCallback
	{
		public TelegramConnectionInfo Info = null!;

		public ConnectDiagnostics Workflow = null!;

		internal void ShowSetup()
		{
			// Opens the Telegram setup for Info through the view model held by the connect
			// workflow.
			Workflow.ViewModel.ShowTelegramSetup(Info);
		}
	}

	private sealed class SupportRequestContext
	{
		public CancellationToken CancelToken;

		public AlsatroApiClient SupportApiClient = null!;

		internal Task<int> FetchSupportUnreadCount(string token)
		{
			// Each call uses the token passed in for the request and the cancellation token
			// captured when this context was built.
			return SupportApiClient.GetSupportUnreadCountAsync(token, CancelToken);
		}
	}

	private void ApplyProfileRanks(IReadOnlyList<ZapretConfigRankItem> ranks)
	{
		// Hands the in-place replacement to WpfUi.Invoke instead of touching ProfileRanks
		// directly.
		WpfUi.Invoke(new ProfileRanksReplacer { ViewModel = this, NewRanks = ranks }.Apply);
	}

	private void RefreshProfileRanks(bool forceReload)
	{
		// Hands the engine-based refresh to WpfUi.Invoke; forceReload is passed through unchanged.
		WpfUi.Invoke(new BenchmarkRefreshClosure { Owner = this, forceReload = forceReload }.Run);
	}

	private sealed class AuthSessionHandler
	{
		public MainViewModel ViewModel = null!;

		public TaskCompletionSource<bool> Completion = null!;

		internal void Complete(AuthSessionResult result)
		{
			// Passes the completion source and result to CompleteAuthSessionAsync, which decides
			// how Completion is resolved.
			ViewModel.CompleteAuthSessionAsync(Completion, result);
		}
	}

	private async Task AnimateDpiUpdateCheckProgressAsync(CancellationToken cancellationToken)
	{
		// Steps by 7 every 160 ms: 12, 19, 26, …, 82, and stops at 89, so eleven ticks take about
		// 1.8 s. Progress is only ever raised, never lowered. The first text shows for 12–33, the
		// second for 40–68, and the third for 75 and 82. Cancellation ends the loop silently.
		int targetProgress = 12;
		try
		{
			while (targetProgress <= 88)
			{
				cancellationToken.ThrowIfCancellationRequested();
				if (DpiUpdateCheckProgress < targetProgress)
				{
					DpiUpdateCheckProgress = targetProgress;
				}
				if (targetProgress < 40)
				{
					DpiUpdateCheckStatusText = StringTable.juy();
				}
				else if (targetProgress < 75)
				{
					DpiUpdateCheckStatusText = StringTable.juz();
				}
				else
				{
					DpiUpdateCheckStatusText = StringTable.jva();
				}
				await Task.Delay(160, cancellationToken);
				targetProgress += 7;
			}
		}
		catch (OperationCanceledException)
		{
		}
	}
}
