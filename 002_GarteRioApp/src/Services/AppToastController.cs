using System.IO;
using System.Text.Json;
using GarteRio.App.Models;
using System.Windows.Threading;

namespace GarteRio.App.Services;

/// <summary>
/// Holds one notice at a time; a new Show replaces the previous message and any pending auto-hide.
/// </summary>
public sealed class AppToastController
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private DispatcherTimer? _dismissTimer;
    private string? _persistencePath;

    public string Message { get; private set; } = "";
    public bool IsVisible { get; private set; }
    public AppToastKind Kind { get; private set; } = AppToastKind.Info;
    public bool IsUnread { get; private set; }
    public event Action? Changed;

    public void ConfigurePersistence(string filePath)
    {
        _persistencePath = filePath;
    }

    /// <summary>
    /// A stored notice is restored only when it is marked unread, has text and was saved within the
    /// last ten minutes; for example one saved 11 minutes ago is ignored.
    /// </summary>
    public bool TryRestoreUnread()
    {
        var stored = Load();
        if (stored is null ||
            !stored.Unread ||
            string.IsNullOrWhiteSpace(stored.Message) ||
            DateTime.UtcNow - stored.SavedAtUtc > TimeSpan.FromMinutes(10))
        {
            return false;
        }

        Message = stored.Message;
        // Unknown or damaged kind names fall back to Info rather than failing the restore.
        Kind = ParseKind(stored.Kind);
        IsVisible = true;
        IsUnread = true;
        Changed?.Invoke();
        return true;
    }

    public void Show(string message, AppToastKind kind = AppToastKind.Info, int autoHideMs = 0)
    {
        Message = message;
        Kind = kind;
        IsVisible = true;
        IsUnread = true;
        Changed?.Invoke();
        // Saved after listeners are notified; a failed write does not undo the visible notice.
        Save(true);

        // The old timer is stopped first so an earlier auto-hide cannot close this newer notice.
        _dismissTimer?.Stop();
        _dismissTimer = null;

        // Zero or negative keeps the notice until Dismiss is called.
        if (autoHideMs > 0)
        {
            _dismissTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(autoHideMs)
            };
            _dismissTimer.Tick += OnDismissTick;
            _dismissTimer.Start();
        }
    }

    public void Dismiss()
    {
        _dismissTimer?.Stop();
        _dismissTimer = null;
        var wasVisible = IsVisible;
        IsVisible = false;
        IsUnread = false;
        Save(false);

        // Changed fires only on a real visible-to-hidden transition, so repeated Dismiss calls
        // stay quiet.
        if (wasVisible)
        {
            Changed?.Invoke();
        }
    }

    private void OnDismissTick(object? sender, EventArgs e)
    {
        Dismiss();
    }

    private void Save(bool unread)
    {
        // With no path configured the controller works in memory only.
        if (string.IsNullOrWhiteSpace(_persistencePath))
        {
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(_persistencePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // A read or dismissed notice removes the file so it is not restored on the next start.
            if (!unread)
            {
                if (File.Exists(_persistencePath))
                {
                    File.Delete(_persistencePath);
                }

                return;
            }

            var stored = new PersistedToast
            {
                Unread = true,
                Message = Message,
                Kind = Kind.ToString(),
                SavedAtUtc = DateTime.UtcNow
            };
            File.WriteAllText(_persistencePath, JsonSerializer.Serialize(stored, JsonOptions));
        }
        catch
        {
            // Notification persistence is best-effort.
        }
    }

    private PersistedToast? Load()
    {
        if (string.IsNullOrWhiteSpace(_persistencePath) || !File.Exists(_persistencePath))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<PersistedToast>(File.ReadAllText(_persistencePath), JsonOptions);
        }
        catch
        {
            // Unreadable or malformed files count as nothing stored.
            return null;
        }
    }

    private static AppToastKind ParseKind(string value)
    {
        return Enum.TryParse<AppToastKind>(value, ignoreCase: true, out var kind) ? kind : AppToastKind.Info;
    }

    private sealed class PersistedToast
    {
        public bool Unread { get; set; }
        public string Message { get; set; } = "";
        public string Kind { get; set; } = nameof(AppToastKind.Info);
        public DateTime SavedAtUtc { get; set; }
    }
}
