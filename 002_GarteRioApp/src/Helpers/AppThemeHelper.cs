/*
 * Applies the app-wide dark theme, Mica backdrop and a fixed accent colour once. It then gives
 * each window Mica (for a FluentWindow) and a dark native title bar through DWM. Windows stay in a
 * set until Closed, so the chrome handler is hooked only once per window.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace GarteRio.App.Helpers;

public static class AppThemeHelper
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private static readonly HashSet<Window> s_subscribedWindows = [];
    private static bool s_initialized;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd,
        int attribute,
        ref int pvAttribute,
        int cbAttribute);

    public static void Initialize()
    {
        // s_initialized turns later calls into no-ops, so ApplyToWindow can call this for every
        // window.
        if (s_initialized)
        {
            return;
        }

        s_initialized = true;
        ApplicationThemeManager.Apply(
            ApplicationTheme.Dark,
            WindowBackdropType.Mica,
            updateAccent: false);
        ApplicationAccentColorManager.Apply(
            Color.FromRgb(0x3D, 0x9B, 0xFF),
            ApplicationTheme.Dark,
            false);
    }

    public static void ApplyToWindow(Window window)
    {
        Initialize();

        if (!s_subscribedWindows.Add(window))
        {
            ApplyDarkTitleBar(window);
            return;
        }

        window.Closed += (_, _) => s_subscribedWindows.Remove(window);
        // A loaded window already has a handle, so the chrome is applied now; otherwise it waits
        // for SourceInitialized, when the handle first exists.
        if (window.IsLoaded)
        {
            ApplyWindowChrome(window);
        }
        else
        {
            window.SourceInitialized += (_, _) => ApplyWindowChrome(window);
        }
    }

    private static void ApplyWindowChrome(Window window)
    {
        if (window is FluentWindow fluentWindow)
        {
            fluentWindow.WindowBackdropType = WindowBackdropType.Mica;
        }

        ApplyDarkTitleBar(window);
    }

    private static void ApplyDarkTitleBar(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        int value = 1;
        // Value 1 turns the immersive dark mode attribute on; the returned HRESULT is discarded,
        // so a failure leaves the default title bar.
        _ = DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int));
    }
}
