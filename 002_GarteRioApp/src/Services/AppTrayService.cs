/*
 * Shows the app in the Windows notification area with a generated status icon, a hover tooltip and
 * a context menu that reports three module states and offers open and exit actions. Initialize
 * builds the menu and NotifyIcon once and publishes the instance through the static Current. After
 * that, UpdateModuleIndicators refreshes the tooltip, icon and menu rows together, and it does
 * nothing before Initialize or after Dispose. Window activation is run on the WPF dispatcher, and
 * exit is handed to the callback given at construction.
 */
using System.Drawing;
using System.Windows.Forms;
using GarteRio.App.Helpers;
using GarteRio.App.Models;

namespace GarteRio.App.Services;

/// <summary>Tray GarteRio com indicadores em texto e ícone nativo.</summary>
public sealed class AppTrayService : IDisposable
{
    private const string HubName = "GarteRio";
    /// <summary>
    /// Tooltip text longer than this many characters is truncated by BuildNotifyText.
    /// </summary>
    private const int MaxNotifyTextLength = 127;
    private readonly Func<Task> _onExitAsync;
    private NotifyIcon? _notifyIcon;
    private ToolStripMenuItem? _dpiMenuItem;
    private ToolStripMenuItem? _vpnMenuItem;
    private ToolStripMenuItem? _tgMenuItem;
    /// <summary>
    /// The icon currently shown in the tray, owned by this class; it is disposed when replaced or
    /// on Dispose.
    /// </summary>
    private Icon? _trayIcon;
    private bool _disposed;

    public static AppTrayService? Current { get; private set; }

    public AppTrayService(Func<Task> onExitAsync) => _onExitAsync = onExitAsync;

    public void Initialize()
    {
        // Repeat calls do nothing, so a second call creates no second tray icon and leaves Current
        // unchanged.
        if (_notifyIcon is not null)
            return;

        Current = this;

        var menu = new ContextMenuStrip();
        // Rows start as disabled gray labels with the checking suffix until the first update
        // rewrites them; being disabled, they ignore clicks.
        _dpiMenuItem = CreateStatusMenuItem(Strings.TrayStatusDpi);
        _vpnMenuItem = CreateStatusMenuItem(Strings.TrayStatusVpn);
        _tgMenuItem = CreateStatusMenuItem(Strings.TrayStatusTg);
        menu.Items.Add(_dpiMenuItem);
        menu.Items.Add(_vpnMenuItem);
        menu.Items.Add(_tgMenuItem);
        menu.Items.Add(new ToolStripSeparator());
        var openItem = new ToolStripMenuItem(Strings.TrayOpen);
        openItem.Click += (_, _) => RequestShowWindow();
        var exitItem = new ToolStripMenuItem(Strings.TrayExit);
        exitItem.Click += OnExit;

        menu.Items.Add(openItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exitItem);

        _notifyIcon = new NotifyIcon
        {
            Text = BuildNotifyText(Strings.TrayDefaultState, null),
            Visible = true,
            ContextMenuStrip = menu
        };
        _notifyIcon.DoubleClick += (_, _) => RequestShowWindow();
        // Gives the NotifyIcon its first icon and sets all three rows to Off.
        UpdateModuleIndicators(
            Strings.TrayDefaultState,
            ModuleIndicatorState.Off,
            ModuleIndicatorState.Off,
            ModuleIndicatorState.Off);
    }

    private static ToolStripMenuItem CreateStatusMenuItem(string label)
    {
        return new ToolStripMenuItem(label + Strings.TrayStatusChecking)
        {
            Enabled = false,
            ForeColor = SystemColors.GrayText
        };
    }

    public void UpdateModuleIndicators(
        string statusLine,
        ModuleIndicatorState dpi,
        ModuleIndicatorState vpn,
        ModuleIndicatorState tg,
        string? modulesSummary = null)
    {
        if (_notifyIcon is null || _disposed)
            return;

        _notifyIcon.Text = BuildNotifyText(statusLine, modulesSummary);

        // The generated icon is cloned and the original is disposed even if Clone throws; only the
        // clone is kept for the tray.
        var generatedIcon = TrayIndicatorIcon.Create(dpi, vpn, tg);
        Icon trayIcon;
        try
        {
            trayIcon = (Icon)generatedIcon.Clone();
        }
        finally
        {
            generatedIcon.Dispose();
        }

        // The new icon is assigned before the old one is disposed, so the NotifyIcon never holds a
        // disposed icon.
        var previousIcon = _trayIcon;
        _trayIcon = trayIcon;
        _notifyIcon.Icon = trayIcon;
        previousIcon?.Dispose();

        ApplyMenuItem(_dpiMenuItem, Strings.TrayStatusDpi, dpi);
        ApplyMenuItem(_vpnMenuItem, Strings.TrayStatusVpn, vpn);
        ApplyMenuItem(_tgMenuItem, Strings.TrayStatusTg, tg);
    }

    private static void ApplyMenuItem(ToolStripMenuItem? item, string label, ModuleIndicatorState state)
    {
        if (item is null)
            return;

        item.Text = label + Strings.TrayStatusSeparator + GetMenuStateLabel(state);
        // Active is green, Pending amber, Error red and Off system gray; any other enum value
        // falls back to slate.
        item.ForeColor = state switch
        {
            ModuleIndicatorState.Active => Color.FromArgb(52, 211, 153),
            ModuleIndicatorState.Pending => Color.FromArgb(251, 191, 36),
            ModuleIndicatorState.Error => Color.FromArgb(248, 113, 113),
            ModuleIndicatorState.Off => SystemColors.GrayText,
            _ => Color.FromArgb(148, 163, 184)
        };
    }

    private static string GetMenuStateLabel(ModuleIndicatorState state) => state switch
    {
        ModuleIndicatorState.Active => Strings.TrayOk,
        ModuleIndicatorState.Pending => Strings.TrayWait,
        ModuleIndicatorState.Error => Strings.TrayError,
        ModuleIndicatorState.Off => Strings.TrayOff,
        _ => Strings.TrayChecking
    };

    private static string BuildNotifyText(string statusLine, string? modulesSummary)
    {
        // A null, empty or whitespace summary gives title plus status line; otherwise name,
        // prefix, status, separator and summary are joined. For example, a 200-character result
        // keeps only its first 127 characters.
        var text = string.IsNullOrWhiteSpace(modulesSummary)
            ? Strings.TrayNotifyTitle + statusLine
            : $"{Strings.TrayNotifyName}{Strings.TrayNotifyPrefix}{statusLine}{Strings.TrayNotifySep}{modulesSummary}";

        if (text.Length <= MaxNotifyTextLength)
            return text;

        return text[..MaxNotifyTextLength];
    }

    public static void RequestShowWindow()
    {
        // Static, so the open action works without a tray instance; it returns when no WPF
        // Application exists.
        var app = System.Windows.Application.Current;
        if (app is null)
            return;

        // Invoke blocks until the UI thread has run this, and a minimized window is restored to
        // Normal after Show.
        app.Dispatcher.Invoke(() =>
        {
            if (app.MainWindow is not { } window)
                return;

            window.ShowInTaskbar = true;
            window.Show();
            if (window.WindowState == System.Windows.WindowState.Minimized)
                window.WindowState = System.Windows.WindowState.Normal;
            AppBranding.RefreshWindowIcon(window);
            window.Activate();
            window.Focus();
        });
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        // Clears Current only if it still points here, so disposing an older instance leaves a
        // newer one registered.
        if (Current == this)
            Current = null;

        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }

        _trayIcon?.Dispose();
        _trayIcon = null;
    }

    /// <summary>
    /// The handler signature requires async void; it awaits the exit callback passed to the
    /// constructor.
    /// </summary>
    private async void OnExit(object? sender, EventArgs e)
    {
        await _onExitAsync();
    }
}
