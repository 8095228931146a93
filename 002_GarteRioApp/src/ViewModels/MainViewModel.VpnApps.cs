/*
 * Keeps the per-app VPN filter in step between the settings object, the observable VpnApps list
 * and the bound UI. ReloadVpnApps fills the list from settings. The add, remove and browse
 * commands and the mode setters change the list or mode, then go through SaveVpnApps, which writes
 * the list back, saves the settings and raises change notices for every derived mode and text
 * property. LoadRunningApps separately offers windowed, running programs as candidates for the
 * list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;

namespace GarteRio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private void ReloadVpnApps()
    {
        VpnApps.Clear();
        // Drops blank entries and case-insensitive duplicates, so a saved "App.exe" and "app.exe"
        // load as a single "App.exe", whichever comes first.
        foreach (var appName in settings.VpnAppList.Where(app => !string.IsNullOrWhiteSpace(app)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            VpnApps.Add(appName);
        }
        // The list modes and texts depend on VpnApps, so the UI must be told after a reload even
        // though nothing was saved.
        RaiseVpnAppsChanged();
    }

    private void SetVpnAppFilterMode(string mode)
    {
        // Returns early so that re-selecting the current mode does not trigger a save.
        if (settings.VpnAppFilterMode == mode)
        {
            return;
        }

        settings.VpnAppFilterMode = mode;
        SaveVpnApps();
    }

    /// <summary>
    /// Allow mode sends only the listed apps through the VPN, block mode all but them
    /// (settings "include" / "exclude"); the list modes say the filter is in force, which takes at
    /// least one app.
    /// </summary>
    public bool IsVpnAllowMode
    {
        get => settings.VpnAppFilterMode == "include";
        // Assigning false does nothing, so only the control being turned on switches the mode.
        set { if (value) SetVpnAppFilterMode("include"); }
    }

    public bool IsVpnBlockMode
    {
        get => settings.VpnAppFilterMode == "exclude";
        set { if (value) SetVpnAppFilterMode("exclude"); }
    }

    /// <summary>
    /// A mode alone is not enough: with an empty list neither list mode is reported.
    /// </summary>
    public bool IsVpnAllowListMode => IsVpnAllowMode && VpnApps.Count > 0;
    public bool IsVpnBlockListMode => IsVpnBlockMode && VpnApps.Count > 0;
    public string VpnAllowedProcessesText => IsVpnAllowMode ? string.Join(", ", VpnApps) : StringTable.guh();
    public string VpnBlockedProcessesText => IsVpnBlockMode ? string.Join(", ", VpnApps) : StringTable.guh();

    private void SaveVpnApps()
    {
        // Copies the current items into settings before saving, so the stored list matches what is
        // shown.
        settings.VpnAppList = VpnApps.ToList();
        appSettingsStore.SaveAsync(settings);
        RaiseVpnAppsChanged();
    }

    private void RaiseVpnAppsChanged()
    {
        OnPropertyChanged(nameof(VpnAllowedProcessesText));
        OnPropertyChanged(nameof(VpnBlockedProcessesText));
        OnPropertyChanged(nameof(IsVpnAllowMode));
        OnPropertyChanged(nameof(IsVpnBlockMode));
        OnPropertyChanged(nameof(IsVpnAllowListMode));
        OnPropertyChanged(nameof(IsVpnBlockListMode));
    }

    private void AddVpnAppCore(string? appName)
    {
        // Keeps only the file name, e.g. " C:\Tools\app " becomes "app", then "app.exe" below;
        // null or whitespace ends up empty and is ignored.
        var normalized = Path.GetFileName(appName?.Trim() ?? string.Empty);
        if (string.IsNullOrEmpty(normalized))
        {
            return;
        }
        if (!normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            normalized += ".exe";
        }
        // A name differing only in case from an existing entry is not added again.
        if (VpnApps.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        VpnApps.Add(normalized);
        SaveVpnApps();
    }

    [RelayCommand]
    private void BrowseForVpnApp()
    {
        var dialog = new OpenFileDialog
        {
            Title = AppText.Get("SelectAppProcess", "Выберите программу"),
            Filter = "EXE (*.exe)|*.exe",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() == true)
        {
            AddVpnAppCore(dialog.FileName);
        }
    }

    [RelayCommand]
    private void AddVpnApp(string? appName)
    {
        AddVpnAppCore(appName);
    }

    [RelayCommand]
    private void RemoveVpnApp(string? appName)
    {
        if (appName is not null && VpnApps.Remove(appName))
        {
            SaveVpnApps();
        }
    }

    [RelayCommand]
    private void LoadRunningApps()
    {
        // The sorted set removes case-insensitive duplicates, such as several instances of one
        // program, and orders the choices by name.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // Skips processes with no main window or an empty title, and this app's own
                // process.
                if (process.MainWindowHandle == IntPtr.Zero ||
                    string.IsNullOrWhiteSpace(process.MainWindowTitle) ||
                    process.Id == Environment.ProcessId)
                {
                    continue;
                }
                // ProcessName has no extension, so ".exe" is added to match the format of names in
                // the list.
                names.Add(process.ProcessName + ".exe");
            }
            catch
            {
                // ignore inaccessible processes
            }
            finally
            {
                // Each Process object is disposed, whether it was skipped, added or threw.
                process.Dispose();
            }
        }

        // The choices are rebuilt from scratch on every call.
        RunningAppChoices.Clear();
        foreach (var name in names.Where(IsNotInVpnApps))
        {
            RunningAppChoices.Add(name);
        }
    }
}
