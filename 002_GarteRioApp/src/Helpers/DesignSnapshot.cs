/*
 * Walks the main window through a fixed sequence of view-model states and saves a PNG of each,
 * then ends the process. RunAsync creates the output folder, waits for the window to load, then
 * runs each step in turn: the step's action changes the view model (mode, expert page, shell
 * dialogs, skin, toast, design-state override), a pause lets the UI settle, and CaptureWindow
 * renders the window into a file named after the step. The steps depend on one another, because
 * each action only changes what differs from the state left by the previous one. An exception is
 * logged, and the process always exits with code 0.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.App.ViewModels;
using GarteRio.Text;

namespace GarteRio.App.Helpers;

/// <summary>
/// Design-time PNG capture: switches the main window through its views, captures each
/// one to a file, then exits the process.
/// </summary>
public static class DesignSnapshot
{
    /// <summary>
    /// Each await resumes on the caller's synchronization context, so calling this on the window's
    /// dispatcher thread keeps every view-model change and render on the thread that owns the
    /// window.
    /// </summary>
    public static async Task RunAsync(Window w, MainViewModel vm, string dir)
    {
        try
        {
            // CreateDirectory does nothing if the folder already exists; an existing PNG with the
            // same name is overwritten later by File.Create.
            Directory.CreateDirectory(dir);
            // Let the window finish loading before switching the first screen.
            await Task.Delay(5000);
            // The order matters. Most shell steps begin by closing whatever shell the previous
            // step opened. The step that only sets MainTabIndex to 1 relies on the step before it,
            // which turned on expert mode and opened settings. Moving or removing a step changes
            // what later captures show.
            var steps = new (string File, Action Set)[]
            {
                (StringTable.DesignVpn(), () => { vm.IsExpertMode = false; vm.SimpleMode = SimpleMode.Accelerator; }),
                (StringTable.DesignVpnOn(), () => vm.SimpleMode = SimpleMode.Vpn),
                (StringTable.DesignExpertAccel(), () => { vm.IsExpertMode = true; vm.ExpertPage = StringTable.ExpertPageAcceleratorGeneral(); }),
                (StringTable.DesignExpertAccelRu(), () => vm.ExpertPage = StringTable.ExpertPageAcceleratorZapret()),
                (StringTable.DesignExpertBackends(), () => vm.ExpertPage = StringTable.ExpertPageAcceleratorBackends()),
                (StringTable.DesignExpertVpn(), () => vm.ExpertPage = StringTable.ExpertPageVpn()),
                (StringTable.DesignExpertTelegram(), () => vm.ExpertPage = StringTable.ExpertPageTelegram()),
                (StringTable.DesignExpertCommun(), () => { vm.IsExpertMode = false; vm.SimpleMode = SimpleMode.Accelerator; }),
                (StringTable.DesignRussia(), () => vm.ShowSettingsCommand.Execute(null)),
                (StringTable.DesignRuAssets(), () => { vm.CloseShellCommand.Execute(null); vm.ManageServiceLinksCommand.Execute(null); }),
                (StringTable.DesignRuIpset(), () => { vm.CloseShellCommand.Execute(null); vm.ShowTelegramProxySetupCommand.Execute(null); }),
                (StringTable.DesignRuDiagnostics(), () => { vm.CloseShellCommand.Execute(null); vm.ShowSupportCommand.Execute(null); }),
                (StringTable.DesignRuAccount(), () => { vm.CloseShellCommand.Execute(null); vm.OpenAccountCabinetCommand.Execute(null); }),
                (StringTable.DesignRuRenew(), () => { vm.CloseShellCommand.Execute(null); vm.ShowRenewalCommand.Execute(null); }),
                (StringTable.DesignRuLogin(), () => { vm.CloseShellCommand.Execute(null); vm.OpenShell(AppShellView.Login); }),
                (StringTable.GetCachedString2713(), () => { vm.CloseShellCommand.Execute(null); vm.OpenShell(AppShellView.LinkDevice); }),
                (StringTable.GetCachedString2714(), () => { vm.CloseShellCommand.Execute(null); vm.OpenShell(AppShellView.Auth); }),
                (StringTable.GetCachedString2715(), () => { vm.CloseShellCommand.Execute(null); vm.OpenShell(AppShellView.Update); }),
                (StringTable.GetCachedString2716(), () => { vm.CloseShellCommand.Execute(null); vm.IsExpertMode = true; vm.MainTabIndex = 0; vm.ShowSettingsCommand.Execute(null); }),
                (StringTable.GetCachedString2717(), () => vm.MainTabIndex = 1),
                (StringTable.GetCachedString2718(), () => { vm.CloseShellCommand.Execute(null); vm.ShowSupportCommand.Execute(null); }),
                (StringTable.GetCachedString2719(), () => { vm.CloseShellCommand.Execute(null); vm.IsExpertMode = false; }),
                (StringTable.GetCachedString2720(), () => { vm.CloseShellCommand.Execute(null); vm.IsExpertMode = false; vm.IsFieldSkin = true; vm.SimpleMode = SimpleMode.Accelerator; }),
                (StringTable.GetCachedString2721(), () => { vm.Toast.Dismiss(); vm.SetDesignStateOverride(StringTable.DesignStateFieldPremium()); }),
                (StringTable.GetCachedString2722(), () => { vm.Toast.Dismiss(); vm.IsFieldSkin = false; }),
                (StringTable.GetCachedString2723(), () => { vm.SetDesignStateOverride(null); vm.IsFieldSkin = true; }),
                (StringTable.GetCachedString2724(), () => vm.ShowSettingsCommand.Execute(null)),
                (StringTable.GetCachedString2725(), () => { vm.CloseShellCommand.Execute(null); vm.IsFieldSkin = false; }),
                (StringTable.GetCachedString2726(), () => { vm.CloseShellCommand.Execute(null); vm.ShowHelpCommand.Execute(null); }),
                (StringTable.GetCachedString2727(), () => { vm.CloseShellCommand.Execute(null); vm.Toast.Show(StringTable.FieldAboutText(), AppToastKind.Info); }),
            };
            foreach (var step in steps)
            {
                // The action runs synchronously, so every property change and command has been
                // applied before the pause begins.
                step.Set();
                // The 2600 ms pause gives bindings, layout and any transitions time to finish, so
                // the capture shows the settled screen.
                await Task.Delay(2600);
                // Each output file is named from the step's string plus the PNG extension.
                CaptureWindow(w, Path.Combine(dir, step.File + StringTable.PngExt()));
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a failed capture, stops the remaining steps; the finally
            // block then ends the process.
            AppSessionLog.Instance.Exception(StringTable.GetCachedString2728(), ex);
        }
        finally
        {
            // Once the design capture is complete (or failed), the process must never stay
            // alive.
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// Renders the window's background and its content into a PNG file.
    /// </summary>
    private static void CaptureWindow(Window w, string path)
    {
        // The cast throws if the window content is not a FrameworkElement. That exception reaches
        // RunAsync's catch, which skips the remaining steps.
        var host = (FrameworkElement) w.Content;
        // Ceiling rounds fractional DIP sizes up, for example 799.5 becomes 800, so the edge
        // column is not cut off.
        var width = (int) Math.Ceiling(host.ActualWidth);
        var height = (int) Math.Ceiling(host.ActualHeight);
        var canvas = new DrawingVisual();
        using (var dc = canvas.RenderOpen())
        {
            // The window's own background is painted first, because a VisualBrush of the content
            // alone leaves transparent areas; black is used when no background is set.
            dc.DrawRectangle(w.Background ?? Brushes.Black, null, new Rect(0, 0, width, height));
            // No stretching, top-left alignment and an absolute viewbox of the same size map the
            // content one to one in DIPs.
            var brush = new VisualBrush(host)
            {
                Stretch = Stretch.None,
                AlignmentX = System.Windows.Media.AlignmentX.Left,
                AlignmentY = System.Windows.Media.AlignmentY.Top,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, width, height),
            };
            dc.DrawRectangle(brush, null, new Rect(0, 0, width, height));
        }
        // Scale is 2 only when the environment variable exactly equals the expected string; when
        // it is unset or has any other value, the scale is 1.
        var scale = Environment.GetEnvironmentVariable(StringTable.DesignSnapshotScaleEnv()) == StringTable.DesignSnapshotScaleTwo() ? 2 : 1;
        // Raising the DPI together with the pixel size keeps the drawing in DIPs while doubling
        // detail: an 800×600 content area becomes 1600×1200 pixels at 192 DPI.
        var bmp = new RenderTargetBitmap(width * scale, height * scale, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bmp.Render(canvas);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        enc.Save(fs);
    }
}
