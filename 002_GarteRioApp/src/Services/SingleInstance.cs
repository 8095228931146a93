using System.Diagnostics;
using System.IO;

namespace GarteRio.App.Services;

/// <summary>Cross-process single-instance guard for the main window, plus a "show the existing window" signal.</summary>
public static class SingleInstance
{
    // Per-install in dev (keyed on the process path) so a dev build coexists with the packaged app.
    private static readonly string _name = InstallGuard.IsDevBuild
        ? $"GarteRio-main-dev-{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes((Path.GetDirectoryName(Environment.ProcessPath) ?? "").ToLowerInvariant()))).Substring(0, 16)}"
        : MainInstanceName;
    private static readonly string _quitFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarteRio", "quit.request");
    private static Mutex? _mutex;
    private static EventWaitHandle? _showSignal;
    private static EventWaitHandle? _quitSignal;
    private const string MainInstanceName = "GarteRio-main";
    private static System.Threading.Timer? _quitPoll;

    /// <summary>Claims the main-window slot. True if this is the only running instance.</summary>
    public static bool TryAcquire(TimeSpan wait)
    {
        try
        {
            // The mutex is created unowned; ownership comes only from WaitOne, which waits up to
            // the given time.
            _mutex = new(false, _name);
            return _mutex.WaitOne(wait);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex still passes to this thread, so the slot counts as claimed.
            return true; // a previous instance died without releasing; safe to proceed
        }
        catch (UnauthorizedAccessException)
        {
            return false; // a pre-existing instance (e.g. running as admin) owns this mutex with restrictive ACLs — can't claim the slot
        }
    }

    public static bool SignalExisting()
    {
        try
        {
            if (!EventWaitHandle.TryOpenExisting(_name + ".show", out EventWaitHandle? evt))
                return false;
            using (evt) evt.Set();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Cross-process "quit now" file flag, polled by the main instance.</summary>
    public static string QuitRequestFile => _quitFile;

    public static void ListenForQuit(Action quit)
    {
        // Only the main (non-dev) instance listens, because SignalQuitAndWait signals only the
        // main name and every instance shares one quit file.
        if (_name != MainInstanceName)
            return;

        // A quit file left from an earlier run is deleted so it cannot close this new instance.
        try { File.Delete(QuitRequestFile); } catch { }
        int fired = 0;
        // The file poll and the event thread may both fire; the exchange lets quit run only once.
        Action fire = () => { if (Interlocked.Exchange(ref fired, 1) == 0) quit(); };
        // The file is checked once a second, so a quit still arrives when the named event cannot
        // be created or opened.
        _quitPoll = new System.Threading.Timer(_ =>
        {
            try
            {
                if (!File.Exists(SingleInstance.QuitRequestFile))
                    return;
                File.Delete(QuitRequestFile);
                fire();
            }
            catch
            {
            }
        }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

        try
        {
            _quitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, _name + ".quitnow");
        }
        catch
        {
            // If the event cannot be created, only the file poll is left to deliver a quit.
            return;
        }

        new Thread(() =>
        {
            if (_quitSignal.WaitOne())
                fire();
        })
        { IsBackground = true, Name = "GarteRio.QuitNow" }.Start();
    }

    public static void SignalQuitAndWait(TimeSpan timeout)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(QuitRequestFile)!);
            // The file is written before the event is set, so a main instance reached by either
            // one quits.
            File.WriteAllText(QuitRequestFile, DateTime.UtcNow.ToString("O"));
        }
        catch
        {
        }
        try
        {
            if (EventWaitHandle.TryOpenExisting(MainInstanceName + ".quitnow", out EventWaitHandle? evt))
            {
                using (evt) evt.Set();
            }
        }
        catch
        {
        }

        int self = Environment.ProcessId;
        DateTime deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            Process[] all = Process.GetProcessesByName("GarteRio");
            // This process is left out, so the wait ends when every other GarteRio process has gone
            // or the timeout passes.
            bool remain = all.Any(p => p.Id != self);
            foreach (Process p in all)
                p.Dispose();
            if (!remain)
                return;
            // The process list is checked every 250 ms until the deadline; the method returns with
            // no error when it times out.
            Thread.Sleep(250);
        }
    }

    public static void ListenForShow(Action show)
    {
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, _name + ".show");
        new Thread(() =>
        {
            // An auto-reset event wakes once for each Set, so every SignalExisting call runs show
            // once.
            while (_showSignal.WaitOne())
                show();
        })
        { IsBackground = true, Name = "GarteRio.ShowSignal" }.Start();
    }
}
