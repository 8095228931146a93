/*
 * Holds the app's fixed names for autostart, the installer and log categories, and puts the logo
 * and icons on WPF windows. ApplyWindowIcon first applies the theme through AppThemeHelper. It
 * then sets the icon right away and again on SourceInitialized, Loaded and Activated, because the
 * native handle that WM_SETICON needs only exists after SourceInitialized. A shared set of windows
 * keeps each window subscribed once until it closes. Icon images come from AppIconFactory, which
 * caches them.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GarteRio.App.Services;

namespace GarteRio.App.Helpers;

public static class AppBranding
{
    /// <summary>Run value name of the autostart entry and the app's process name.</summary>
    public const string AutostartValueName = ProductBranding.ProductName;
    /// <summary>The app's name before the rename; old autostart entries and processes carry it.</summary>
    public const string LegacyAutostartAlias = "IncyTunnel";
    /// <summary>
    /// The main executable's file name is built from the autostart value name, so the two change
    /// together.
    /// </summary>
    public const string MainExeName = AutostartValueName + ".exe";
    public const string AutostartKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>Publisher the installer registers.</summary>
    public const string CompanyName = ProductBranding.ProductName;
    public const string InstallerProductSlug = ProductBranding.ProductName;
    public const string LauncherLogTag = "Launcher";
    /// <summary>Session log category of the TUN tunnel (hev-socks5-tunnel).</summary>
    public const string TunnelLogTag = "Tunnel";
    /// <summary>Working folder of the tunnel under its runtime folder.</summary>
    public const string TunnelWorkingFolderName = "session";

    /// <summary>
    /// Holds the windows whose icon events are hooked; each entry is removed on Closed, so closed
    /// windows do not stay in the set.
    /// </summary>
    private static readonly HashSet<Window> s_subscribedWindows = [];

    private static ImageSource? s_logo;
    private const uint WM_SETICON = 0x0080;
    private const int ICON_SMALL = 0;
    private const int ICON_BIG = 1;

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern nint SendMessage(nint hWnd, int msg, int wParam, nint lParam);

    /// <summary>
    /// The logo is created on first read and cached; CreateLogo falls back to an empty BitmapImage,
    /// so this is never null.
    /// </summary>
    public static ImageSource Logo => s_logo ??= CreateLogo();

    private static ImageSource CreateLogo()
    {
        var icon = AppIconFactory.LoadLogoImageSource();
        if (icon is not null)
        {
            return icon;
        }

        return new BitmapImage();
    }

    public static void ApplyWindowIcon(Window window)
    {
        AppThemeHelper.ApplyToWindow(window);

        // Add returns false for a window that is already hooked, so a repeat call only reapplies
        // the icon instead of adding another set of handlers.
        if (!s_subscribedWindows.Add(window))
        {
            ApplyIcon(window);
            return;
        }

        window.SourceInitialized += (_, _) => ApplyIcon(window);
        window.Loaded += (_, _) => ApplyIcon(window);
        window.Activated += (_, _) => ApplyIcon(window);
        window.Closed += (_, _) => s_subscribedWindows.Remove(window);
        ApplyIcon(window);
    }

    public static void RefreshWindowIcon(Window window)
    {
        ApplyIcon(window);
    }

    private static void ApplyIcon(Window window)
    {
        var (smallIcon, bigIcon) = AppIconFactory.LoadTaskbarIcons();
        // window.Icon prefers the 32-pixel icon and falls back to the 16-pixel one; with neither,
        // nothing is changed.
        var icon = bigIcon ?? smallIcon;
        if (icon is null)
        {
            return;
        }

        window.Icon = Imaging.CreateBitmapSourceFromHIcon(
            icon.Handle,
            Int32Rect.Empty,
            BitmapSizeOptions.FromEmptyOptions());

        var hwnd = new WindowInteropHelper(window).Handle;
        // Before SourceInitialized the handle is zero, so only window.Icon is set; the
        // SourceInitialized handler sends the native icons later.
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        // WM_SETICON sets the small title-bar icon and the big Alt+Tab icon separately, and each
        // is sent only when that size loaded.
        if (smallIcon is not null)
        {
            SendMessage(hwnd, (int)WM_SETICON, ICON_SMALL, smallIcon.Handle);
        }

        if (bigIcon is not null)
        {
            SendMessage(hwnd, (int)WM_SETICON, ICON_BIG, bigIcon.Handle);
        }
    }
}
