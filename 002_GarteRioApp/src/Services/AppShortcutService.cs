using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace GarteRio.App.Services;

public static class AppShortcutService
{
    private const string AppDisplayName = "GarteRio";

    /// <summary>
    /// Declared void, so any result of the shell call is ignored; the one caller wraps it in
    /// try/catch.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int wEventId, int uFlags, nint dwItem1, nint dwItem2);

    /// <summary>
    /// Prefers a standalone .ico file, then the executable, and as a last resort returns the
    /// install folder itself.
    /// </summary>
    public static string ResolveIconPath(string installDir)
    {
        string[] iconCandidates =
        [
            Path.Combine(installDir, "Assets", "AppIcon.ico"),
            Path.Combine(installDir, "AppIcon.ico")
        ];

        foreach (var candidate in iconCandidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        var executablePath = Path.Combine(installDir, "GarteRio.exe");
        return File.Exists(executablePath) ? executablePath : installDir;
    }

    public static void RefreshAllShortcuts(string installDir)
    {
        var executablePath = Path.Combine(installDir, "GarteRio.exe");

        // Without the executable there is nothing to point a shortcut at, so no shortcut is
        // touched and the shell is not notified.
        if (!File.Exists(executablePath))
        {
            return;
        }

        var desktopShortcutPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            $"{AppDisplayName}.lnk");

        // The desktop shortcut is only refreshed if it already exists, so one the user deleted
        // stays deleted.
        if (File.Exists(desktopShortcutPath))
        {
            CreateOrUpdateShortcut(desktopShortcutPath, executablePath, installDir);
        }

        var startMenuShortcutPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            "Programs",
            $"{AppDisplayName}.lnk");
        // The Start menu shortcut is always written, creating it and its folder if absent.
        Directory.CreateDirectory(Path.GetDirectoryName(startMenuShortcutPath)!);
        CreateOrUpdateShortcut(startMenuShortcutPath, executablePath, installDir);

        NotifyShellAssociationChanged();
    }

    public static void RefreshDesktopShortcut(string installDir)
    {
        RefreshAllShortcuts(installDir);
    }

    private static void NotifyShellAssociationChanged()
    {
        try
        {
            // 0x08000000 is the association-changed event; it asks the shell to drop cached icons
            // so the new IconLocation shows up.
            SHChangeNotify(0x08000000, 0, nint.Zero, nint.Zero);
        }
        catch
        {
            // Notification is best-effort.
        }
    }

    public static void CreateOrUpdateShortcut(string shortcutPath, string targetExe, string installDir)
    {
        // Returns silently when Windows Script Host is not registered, leaving existing shortcuts
        // unchanged.
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null)
        {
            return;
        }

        dynamic? shell = Activator.CreateInstance(shellType);
        if (shell is null)
        {
            return;
        }

        try
        {
            var iconPath = ResolveIconPath(installDir);
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetExe;
            shortcut.WorkingDirectory = installDir;
            shortcut.Description = "GarteRio";
            // The ",0" suffix selects the first icon resource in the file.
            shortcut.IconLocation = iconPath + ",0";
            shortcut.Save();
        }
        finally
        {
            // The COM object is released in finally so the shell instance is freed even when Save
            // throws.
            if (Marshal.IsComObject(shell))
            {
                Marshal.ReleaseComObject(shell);
            }
        }
    }
}
