/*
 * Drives a WPF installer window through welcome, progress, done and error panels, showing one at a
 * time. The constructor reads any existing installation to prefill the folder and the shortcut
 * choice, and to reword the texts for a reinstall or an update. Install_Click runs the engine's
 * install on a separate STA thread while Progress callbacks carry percent and status back to the
 * UI. A busy flag blocks a second install, and closing the window, until the run ends.
 * Finish_Click can start the installed executable before closing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace GarteRio.Installer;

public partial class MainWindow : Window
{
    private readonly InstallerEngine _engine = new();
    /// <summary>
    /// Read once when the window is built; null means nothing is installed, so the XAML's
    /// fresh-install texts stay.
    /// </summary>
    private readonly InstalledInfo? _existing = InstallerEngine.ReadInstalled();
    private string _installDir;
    /// <summary>
    /// Checked by Close_Click and Install_Click, so a second click neither restarts the install nor
    /// closes the window mid-run.
    /// </summary>
    private bool _busy;

    public MainWindow()
    {
        InitializeComponent();

        var version = InstallerEngine.GetProductVersion();
        TitleVersion.Text = version;

        _installDir = _existing?.Directory ?? InstallerEngine.DefaultInstallDirectory();
        InstallPathText.Text = _installDir;
        InstallPathText.ToolTip = _installDir;

        if (_existing is not null)
        {
            // A case-insensitive match of the version strings counts as a reinstall; any other
            // version, older or newer, is worded as an update.
            var isReinstall = string.Equals(_existing.Version, version, StringComparison.OrdinalIgnoreCase);
            WelcomeTitle.Text = isReinstall ? "Переустановка GarteRio" : "Обновление GarteRio";
            WelcomeSubtitle.Text = isReinstall
                ? $"Версия {version} уже установлена. Файлы приложения будут заменены, настройки и вход сохранятся."
                : $"Установлена версия {_existing.Version}, будет {version}. Настройки и вход сохранятся.";
            InstallButton.Content = isReinstall ? "Переустановить" : $"Обновить до {version}";
            ProgressTitle.Text = isReinstall ? "Переустанавливаем GarteRio" : "Обновляем GarteRio";
            DoneTitle.Text = isReinstall ? "GarteRio переустановлен" : $"GarteRio обновлён до {version}";
            DesktopShortcutCheck.IsChecked = _existing.HasDesktopShortcut;
        }
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy)
        {
            Close();
        }
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // If the target folder does not exist yet, for example a default not yet created, the
        // dialog opens at its parent instead.
        var dialog = new OpenFolderDialog
        {
            Title = "Папка для GarteRio",
            InitialDirectory = Directory.Exists(_installDir) ? _installDir : Path.GetDirectoryName(_installDir)
        };

        if (dialog.ShowDialog(this) != true || string.IsNullOrWhiteSpace(dialog.FolderName))
        {
            return;
        }

        // Trimming the trailing separator lets "D:\GarteRio\" count as the target folder. "D:\Apps"
        // becomes "D:\Apps\GarteRio".
        var chosen = dialog.FolderName;

        // Если пользователь выбрал родительскую папку — создаём в ней GarteRio.
        _installDir = string.Equals(Path.GetFileName(chosen.TrimEnd(Path.DirectorySeparatorChar)), "GarteRio", StringComparison.OrdinalIgnoreCase)
            ? chosen
            : Path.Combine(chosen, "GarteRio");

        InstallPathText.Text = _installDir;
        InstallPathText.ToolTip = _installDir;
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        CloseButton.IsEnabled = false;
        Show(StepProgress);
        ProgressBar.Value = 0;
        PercentText.Text = "0%";

        try
        {
            // Progress<T> captures the UI thread's context here, so reports raised on the install
            // thread update these controls on the UI thread.
            var progress = new Progress<double>(v =>
            {
                ProgressBar.Value = v;
                PercentText.Text = $"{Math.Round(v)}%";
            });

            var status = new Progress<string>(s => StatusText.Text = s);
            var desktop = DesktopShortcutCheck.IsChecked == true;
            // Copying the folder and checkbox state into locals keeps the install thread from
            // reading WPF controls, which belong to the UI thread.
            var dir = _installDir;

            // GetResult blocks the worker thread until the install finishes and rethrows its
            // original exception, which then reaches the catch below through the awaited task.
            await RunOnStaThread(() => _engine.InstallAsync(dir, desktop, status, progress, CancellationToken.None).GetAwaiter().GetResult());

            Show(StepDone);
            FinishButton.Focus();
        }
        catch (Exception ex)
        {
            // Only the message is shown; the finally block re-enables closing after success and
            // failure alike.
            ErrorText.Text = ex.Message;
            Show(StepError);
        }
        finally
        {
            _busy = false;
            CloseButton.IsEnabled = true;
        }
    }

    private void Finish_Click(object sender, RoutedEventArgs e)
    {
        if (LaunchCheck.IsChecked == true)
        {
            var exe = Path.Combine(_installDir, "GarteRio.exe");
            try
            {
                // If the launch fails, for example because the exe is missing, the window stays
                // open on the error panel instead of closing.
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = _installDir });
            }
            catch (Exception ex)
            {
                ErrorText.Text = $"Не удалось запустить GarteRio: {ex.Message}";
                Show(StepError);
                return;
            }
        }

        Close();
    }

    private static Task RunOnStaThread(Action work)
    {
        // RunContinuationsAsynchronously stops SetResult from running the awaiting code inline on
        // the install thread.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                work();
                tcs.SetResult();
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        })
        {
            // As a background thread, a hung install does not keep the process alive once the
            // window closes.
            IsBackground = true,
            Name = "Install"
        };
        // Must be called before Start, or SetApartmentState throws.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    private void Show(FrameworkElement step)
    {
        // Only panels in this array are ever hidden, so a new step panel has to be added here.
        foreach (var s in new FrameworkElement[] { StepWelcome, StepProgress, StepDone, StepError })
        {
            s.Visibility = ReferenceEquals(s, step) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
