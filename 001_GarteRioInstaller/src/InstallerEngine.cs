using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace GarteRio.Installer;

public sealed class InstallerEngine
{
    // ProductCode в MSI-терминах — стабильный GUID приложения.
    public const string AppId = "8F4C2A91-6D3E-4B5F-9C1A-2E7D8F0B4A63";
    private static readonly string[] AppProcessNames = { "GarteRio", "IncyTunnel" };
    // У старых сборок exe назывались IncyTunnel.exe — ярлыки могли остаться на старых именах.
    private static readonly string[] AppExeNames = { "GarteRio.exe", "IncyTunnel.exe" };
    public const string ProductName = "GarteRio";
    private const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    // Папки в %APPDATA%\GarteRio, где компоненты из пакета ищут службы приложения (их RuntimeRoot).
    private static readonly Dictionary<string, string> RuntimeFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zapret-discord-youtube"] = Path.Combine("runtime", "zapret"),
        ["vless-engine"] = Path.Combine("runtime", "vless-engine"),
        ["xray"] = Path.Combine("engines", "xray"),
        ["tg-ws-proxy-rs"] = Path.Combine("runtimes", "tg-ws-proxy-rs"),
        ["tun2socks"] = Path.Combine("Tools", "tun2socks")
    };

    private static string DesktopShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GarteRio.lnk");

    private static string StartMenuShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "GarteRio.lnk");

    public static string DefaultInstallDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs",
        ProductName);

    /// <summary>
    /// Версия установщика без метаданных сборки.
    /// </summary>
    public static string GetProductVersion()
    {
        // Версию берём без метаданных после «+».
        string informational = Assembly.GetExecutingAssembly()
                                  .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                              ?? "1.0.0";
        int plus = informational.IndexOf('+');
        // Metadata after "+" is dropped: "1.4.2+abc123" gives "1.4.2"; plus > 0 keeps the whole
        // string when "+" comes first or is absent.
        return plus > 0 ? informational[..plus] : informational;
    }

    /// <summary>Текущая установленная копия по записи в реестре.</summary>
    public static InstalledInfo? ReadInstalled()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(UninstallRoot + @"\" + AppId);
            string? location = key?.GetValue("InstallLocation") as string;
            // An entry is treated as installed only if the recorded folder still holds
            // GarteRio.exe; a stale registry key gives null.
            if (location == null || !File.Exists(Path.Combine(location, "GarteRio.exe")))
            {
                return null;
            }

            // A missing DisplayVersion becomes an empty string, not null.
            string version = key?.GetValue("DisplayVersion") as string ?? "";
            return new InstalledInfo(location, version, File.Exists(DesktopShortcut));
        }
        catch
        {
            return null;
        }
    }

    public Task InstallAsync(
        string targetDir,
        bool createDesktopShortcut,
        IProgress<string>? status,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        // Перед копированием обязательно закрываем запущенное приложение, иначе exe занят
        // и запуск после установки показывает уже старую копию.
        status?.Report("Закрываем GarteRio…");
        progress?.Report(2);
        bool wasRunning = StopAllCopies();

        status?.Report("Распаковываем файлы…");
        progress?.Report(6);
        Directory.CreateDirectory(targetDir);

        // Unpacking goes to a unique temp folder first, so a damaged archive fails before anything
        // in the target directory is overwritten.
        string temp = Path.Combine(Path.GetTempPath(), $"GarteRio-install-{Guid.NewGuid():N}");
        Directory.CreateDirectory(temp);

        try
        {
            using (Stream payload = OpenPayloadStream())
            using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
            {
                zip.ExtractToDirectory(temp, overwriteFiles: true);
            }

            status?.Report("Копируем файлы…");
            string[] files = Directory.GetFiles(temp, "*", SearchOption.AllDirectories);
            // Math.Max keeps the divisor at 1 when the archive is empty, so no division by zero
            // happens and the progress step is simply skipped.
            int total = Math.Max(files.Length, 1);
            for (int i = 0; i < files.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                string relative = Path.GetRelativePath(temp, files[i]);
                string dest = Path.Combine(targetDir, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                CopyWithRetry(files[i], dest);
                // Copying fills the 10–80 band of the bar: with 4 files the reports are 27.5, 45,
                // 62.5 and 80.
                progress?.Report(10 + (i + 1) * 70.0 / total);
            }

            status?.Report("Готовим компоненты подключения…");
            progress?.Report(84);
            SeedRuntimeBundles(targetDir);

            status?.Report("Создаём ярлыки…");
            progress?.Report(90);
            string exe = Path.Combine(targetDir, "GarteRio.exe");
            CreateShortcut(StartMenuShortcut, exe, targetDir);
            if (createDesktopShortcut)
            {
                CreateShortcut(DesktopShortcut, exe, targetDir);
            }
            else
            {
                TryDelete(DesktopShortcut);
            }

            // Прежние установщики могли оставить ярлык на чужой путь или на старое
            // имя IncyTunnel.exe — из-за них запускалась старая версия.
            status?.Report("Убираем старые копии…");
            progress?.Report(94);
            // Shortcuts are handled before RemoveForeignShortcuts, so the new ones already point
            // at exe and are kept by the SamePath check.
            RemoveForeignShortcuts(exe);
            FixAutostart(exe);
            // Legacy entries are removed before RegisterUninstall writes the current AppId key,
            // which is skipped by name anyway.
            RemoveLegacyUninstallEntries();

            WriteUninstallScript(targetDir);
            RegisterUninstall(targetDir, GetProductVersion());

            // Закрывшийся процесс мог не успеть убрать свой вход в сеть — выровняем.
            if (wasRunning)
            {
                RunAndWait(exe, "--cleanup-network", TimeSpan.FromSeconds(15));
            }

            progress?.Report(100);
            status?.Report("Готово");
        }
        finally
        {
            try
            {
                Directory.Delete(temp, recursive: true);
            }
            catch
            {
                // временная папка почистится позже, не критично
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Просит запущенные копии штатно отключить прокси и выйти, затем добивает остальных.
    /// Возвращает true, если копия работала и её закрыли перед обновлением.
    /// </summary>
    public static bool StopAllCopies()
    {
        if (!AnyRunning())
        {
            return false;
        }

        // Маркер для скрытой копии: её окно невидимо.
        string quitMarker = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ProductName,
            "quit.request");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(quitMarker)!);
            File.WriteAllText(quitMarker, DateTime.UtcNow.ToString("O"));
        }
        catch
        {
            // каталог недоступен — останется только событие
        }

        try
        {
            if (EventWaitHandle.TryOpenExisting("GarteRio-main.quitnow", out EventWaitHandle? quitEvent))
            {
                using (quitEvent)
                {
                    quitEvent.Set();
                }
            }
        }
        catch
        {
            // событие недоступно — остаётся маркер
        }

        // Первым даём приложению честно отключить прокси и выйти: так wininet возвращается
        // в исходное состояние само, без битого подключения.
        WaitUntil(() => !AnyRunning(), TimeSpan.FromSeconds(12));

        // Маркер нужен только если копия ещё думала о выходе; потом убираем, чтобы новый запуск
        // сразу встал в трей, а не выходил сам.
        try
        {
            File.Delete(quitMarker);
        }
        catch
        {
            // уже нет
        }

        // Принудительно снимаем только то, что зависло, вместе с дочерними процессами.
        foreach (string name in AppProcessNames)
        {
            foreach (Process p in Process.GetProcessesByName(name))
            {
                // Kill takes the whole process tree so helper children do not keep install files
                // locked; a process that may not be killed is skipped here and caught by the check
                // below.
                try { p.Kill(entireProcessTree: true); p.WaitForExit(5000); } catch { /* не позволено снять */ } finally { p.Dispose(); }
            }
        }

        // Проверяем именно остановку, иначе перезаписали бы занятый exe.
        if (!WaitUntil(() => !AnyRunning(), TimeSpan.FromSeconds(5)))
        {
            throw new InvalidOperationException(
                "GarteRio запущен с правами администратора, и установщик не может его закрыть. "
                + "Нажмите правой кнопкой на значок GarteRio у часов и выберите «Выход».");
        }

        // Файловые дескрипторы освобождаются не мгновенно.
        Thread.Sleep(500);
        return true;
    }

    public static void Uninstall(string installDir)
    {
        // Uninstall must proceed even when a copy cannot be stopped, so the exception from
        // StopAllCopies is swallowed here; locked files are left to the later directory delete.
        try
        {
            StopAllCopies();
        }
        catch
        {
            // Удаление идёт в любом случае: запертый exe затем удалится вместе с папкой.
        }

        // Свои сетевые ресурсы приложение почистит само
        string exe = Path.Combine(installDir, "GarteRio.exe");
        if (File.Exists(exe))
        {
            RunAndWait(exe, "--cleanup-network", TimeSpan.FromSeconds(15));
        }

        TryDelete(DesktopShortcut);
        TryDelete(StartMenuShortcut);

        try
        {
            Directory.Delete(installDir, recursive: true);
        }
        catch
        {
            // часть файлов занята — удалятся вместе с папкой после выхода программы
        }

        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallRoot + @"\" + AppId, throwOnMissingSubKey: false);
        }
        catch
        {
            // запись отсутствует — нечего удалять
        }

        try
        {
            using RegistryKey? run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            run?.DeleteValue(ProductName, throwOnMissingValue: false);
        }
        catch
        {
            // запись отсутствует — нечего удалять
        }
    }

    /// <summary>Есть ли запущенные копии — по именам процессов.</summary>
    private static bool AnyRunning()
    {
        // Старая копия могла работать под прежним именем — проверяем все известные имена.
        foreach (string name in AppProcessNames)
        {
            // Every Process returned is disposed, even though only the count is needed.
            Process[] running = Process.GetProcessesByName(name);
            bool found = running.Length > 0;
            foreach (Process p in running)
            {
                p.Dispose();
            }

            if (found)
            {
                return true;
            }
        }

        return false;
    }

    private static bool WaitUntil(Func<bool> condition, TimeSpan timeout)
    {
        var timer = Stopwatch.StartNew();
        while (timer.Elapsed < timeout)
        {
            if (condition())
            {
                return true;
            }

            Thread.Sleep(250);
        }

        // The condition is checked once more after the timeout, so a state reached during the last
        // 250 ms sleep still counts as success.
        return condition();
    }

    private static void RunAndWait(string exe, string args, TimeSpan timeout)
    {
        try
        {
            var info = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using Process? p = Process.Start(info);
            // The wait only caps how long the installer blocks; the helper is not killed when it
            // runs past the timeout.
            p?.WaitForExit((int)timeout.TotalMilliseconds);
        }
        catch
        {
            // Попытка выравнивания: если не вышло — не критично.
        }
    }

    /// <summary>
    /// Копирует файл с повторными попытками: сразу после выхода старой копии
    /// её процессы ещё могут держать файлы, и единичная попытка падала на «файл занят».
    /// </summary>
    private static void CopyWithRetry(string source, string dest)
    {
        // Up to 6 attempts with 500 ms between them, so a locked file delays the copy by about 2.5
        // s at most before the error is raised with the file name.
        const int maxAttempts = 6;
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                File.Copy(source, dest, overwrite: true);
                return;
            }
            catch (IOException) when (attempt < maxAttempts)
            {
                // дадим помощникам и окну завершиться окончательно
                Thread.Sleep(500);
            }
            catch (IOException ex)
            {
                throw new IOException(
                    $"Файл занят: {Path.GetFileName(dest)}. Закройте GarteRio и повторите.", ex);
            }
        }
    }

    /// <summary>
    /// Удаляет ярлыки GarteRio, висящие НЕ на установленном exe, — остатки старых установщиков.
    /// Ярлыки других программ не трогаем.
    /// </summary>
    private static void RemoveForeignShortcuts(string installedExe)
    {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string startMenu = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");

        foreach (string root in new[] { desktop, startMenu })
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            IEnumerable<string> links;
            try
            {
                links = Directory.EnumerateFiles(root, "*.lnk", SearchOption.AllDirectories).ToList();
            }
            catch
            {
                continue;
            }

            foreach (string link in links)
            {
                // Ярлык считаем нашим, если он указывает на одно из наших имён exe.
                string? target = ReadShortcutTarget(link);
                if (target is null)
                {
                    continue;
                }

                string targetName = Path.GetFileName(target);
                // Only shortcuts whose target file name is one of the app exe names are
                // considered, so shortcuts of other programs are never deleted.
                if (!AppExeNames.Any(n => string.Equals(n, targetName, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // Paths are compared after GetFullPath, ignoring case, so relative or differently
                // cased targets to the installed exe still count as current.
                if (SamePath(target, installedExe))
                {
                    continue; // актуальный ярлык — оставляем
                }

                TryDelete(link);
            }
        }
    }

    /// <summary>
    /// В отличие от ярлыков, автозапуск переводим на актуальный путь вместо удаления —
    /// иначе после переустановки приложение перестанет стартовать с Windows.
    /// </summary>
    private static void FixAutostart(string installedExe)
    {
        try
        {
            using RegistryKey? run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            if (run is null)
            {
                return;
            }

            string? current = run.GetValue(ProductName) as string;
            // Only an existing autostart value is redirected; if the user never turned autostart
            // on, no value is created.
            if (current is not null
                && !current.Contains(installedExe, StringComparison.OrdinalIgnoreCase))
            {
                run.SetValue(ProductName, $"\"{installedExe}\" --autostart");
            }

            // Прежнее имя приложения (до ребрендинга GarteRio) — иначе автозапуск
            // поднимал устаревший exe после переустановки под новым названием.
            run.DeleteValue("IncyTunnel", throwOnMissingValue: false);
        }
        catch
        {
            // реестр недоступен — автозапуск не критичен для установки
        }
    }

    /// <summary>
    /// Удаляет устаревшие записи Uninstall нашего приложения, оставленные старыми установщиками.
    /// </summary>
    private static void RemoveLegacyUninstallEntries()
    {
        try
        {
            using RegistryKey? root = Registry.CurrentUser.OpenSubKey(UninstallRoot, writable: true);
            if (root is null)
            {
                return;
            }

            foreach (string name in root.GetSubKeyNames())
            {
                // Any key whose name holds AppId is kept, whatever its DisplayName says.
                if (name.Contains(AppId, StringComparison.OrdinalIgnoreCase))
                {
                    continue; // наша запись, обновляется позже
                }

                using RegistryKey? sub = root.OpenSubKey(name);
                // A key with no DisplayName gets an empty string, which never matches the prefixes
                // below, so it is kept.
                string display = sub?.GetValue("DisplayName") as string ?? "";
                bool ours = display.StartsWith("IncyTunnel", StringComparison.OrdinalIgnoreCase)
                            || display.StartsWith(ProductName, StringComparison.OrdinalIgnoreCase);
                if (!ours)
                {
                    continue;
                }

                // The read handle is closed before the delete; when the key is not ours, the using
                // declaration closes it at the end of the iteration.
                sub?.Dispose();
                try
                {
                    root.DeleteSubKeyTree(name, throwOnMissingSubKey: false);
                }
                catch
                {
                    // запись заблокирована — не критично
                }
            }
        }
        catch
        {
            // список недоступен — сиротские записи остаются, установке это не мешает
        }
    }

    private static void WriteUninstallScript(string installDir)
    {
        string exe = Path.Combine(installDir, "GarteRio.exe");
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("chcp 65001 >nul");
        sb.AppendLine("title Удаление GarteRio");
        // Выходим из папки приложения заранее, чтобы cmd не держал её при удалении.
        sb.AppendLine("cd /d \"%TEMP%\"");
        sb.AppendLine("echo Закрываем GarteRio...");
        // Доверенный выход: приложение само отключает прокси и только потом закрывается.
        sb.AppendLine($"if exist \"{exe}\" start \"\" /wait \"{exe}\" --quit");
        sb.AppendLine("taskkill /f /t /im GarteRio.exe >nul 2>&1");
        sb.AppendLine("taskkill /f /t /im IncyTunnel.exe >nul 2>&1"); // осталось со старого имени
        // страховка: сам убирает свой вход в сеть, даже если выход прошёл без него
        sb.AppendLine($"if exist \"{exe}\" start \"\" /wait \"{exe}\" --cleanup-network");
        sb.AppendLine("echo Удаляем файлы...");
        sb.AppendLine($"del /f /q \"{DesktopShortcut}\" >nul 2>&1");
        sb.AppendLine($"del /f /q \"{StartMenuShortcut}\" >nul 2>&1");
        sb.AppendLine("reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\" /v GarteRio /f >nul 2>&1");
        sb.AppendLine("reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + AppId + "\" /f >nul 2>&1");
        // самоудаление папки с задержкой, чтобы cmd уже вышел
        sb.AppendLine($"start \"\" /min cmd /c ping 127.0.0.1 -n 4 ^>nul ^& rmdir /s /q \"{installDir}\"");
        sb.AppendLine("echo GarteRio удалён.");
        sb.AppendLine("ping 127.0.0.1 -n 2 >nul");
        File.WriteAllText(Path.Combine(installDir, "uninstall.cmd"),
            sb.ToString().Replace("\n", "\r\n").Replace("\r\r\n", "\r\n"),
            new System.Text.UTF8Encoding(false));
    }

    private static void RegisterUninstall(string installDir, string version)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallRoot + @"\" + AppId)!;
        string uninstall = Path.Combine(installDir, "uninstall.cmd");
        key.SetValue("DisplayName", ProductName);
        key.SetValue("DisplayVersion", version);
        key.SetValue("Publisher", ProductName);
        key.SetValue("InstallLocation", installDir);
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        key.SetValue("DisplayIcon", $"{ResolveIconPath(installDir)},0");
        // The doubled quotes keep the script path quoted after cmd /c strips the outer pair, so
        // install paths with spaces still work.
        key.SetValue("UninstallString", $"cmd.exe /c \"\"{uninstall}\"\"");
        key.SetValue("QuietUninstallString", $"cmd.exe /c \"\"{uninstall}\"\"");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);

        try
        {
            // EstimatedSize is stored in KB: 5 242 880 bytes gives 5120. The cast to int would
            // overflow only above about 2 TB.
            long bytes = Directory.EnumerateFiles(installDir, "*", SearchOption.AllDirectories)
                .Sum(f => new FileInfo(f).Length);
            key.SetValue("EstimatedSize", (int)(bytes / 1024), RegistryValueKind.DWord);
        }
        catch
        {
            // размер необязателен
        }
    }

    /// <summary>
    /// Раскладывает в общий каталог данных компоненты из пакета установщика, чтобы первый запуск
    /// не тянул их заново. Готовый wintun.dll копируется и в каталоги ядер.
    /// </summary>
    private static void SeedRuntimeBundles(string installDir)
    {
        string bundled = Path.Combine(installDir, "Assets", "runtime");
        if (!Directory.Exists(bundled))
        {
            return;
        }

        string productData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ProductName);
        string dataRoot = Path.Combine(productData, "runtime");
        Directory.CreateDirectory(dataRoot);

        foreach (string dir in Directory.GetDirectories(bundled))
        {
            string name = Path.GetFileName(dir);
            // wintun and geo are skipped here and placed file by file below instead of being
            // copied as whole trees.
            if (name == "wintun" || name == "geo")
            {
                continue; // общие компоненты раскладываются отдельным блоком ниже
            }

            string target = RuntimeFolders.TryGetValue(name, out string? folder)
                ? Path.Combine(productData, folder)
                : Path.Combine(dataRoot, name);
            // A bundle is copied only into a missing or empty folder, so components already
            // present in the data folder are never overwritten.
            if (!Directory.Exists(target) || !Directory.EnumerateFileSystemEntries(target).Any())
            {
                CopyTree(dir, target);
            }
        }

        // Готовые географические файлы раскладываем, только если их ещё нет.
        string bundledGeo = Path.Combine(bundled, "geo");
        if (Directory.Exists(bundledGeo))
        {
            string geoTarget = Path.Combine(dataRoot, "geo");
            Directory.CreateDirectory(geoTarget);
            CopyFileIfMissing(Path.Combine(bundledGeo, "geoip.dat"), Path.Combine(geoTarget, "geoip.dat"));
            CopyFileIfMissing(Path.Combine(bundledGeo, "geosite.dat"), Path.Combine(geoTarget, "geosite.dat"));
        }

        string bundledWintun = Path.Combine(bundled, "wintun", "amd64", "wintun.dll");
        if (File.Exists(bundledWintun))
        {
            // wintun.dll is placed only into runtime folders that already exist, and an existing
            // copy is never replaced.
            foreach (string runtimeDir in new[] { RuntimeFolders["vless-engine"], RuntimeFolders["tun2socks"] })
            {
                string target = Path.Combine(productData, runtimeDir);
                if (Directory.Exists(target))
                {
                    CopyFileIfMissing(bundledWintun, Path.Combine(target, "wintun.dll"));
                }
            }
        }
    }

    private static void CopyTree(string sourceDir, string targetDir)
    {
        Directory.CreateDirectory(targetDir);
        foreach (string file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            string dest = Path.Combine(targetDir, Path.GetRelativePath(sourceDir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest, overwrite: true);
        }
    }

    private static void CopyFileIfMissing(string source, string target)
    {
        // Does nothing when the source is absent or the target already exists; a copy failure is
        // ignored.
        if (!File.Exists(source) || File.Exists(target))
        {
            return;
        }

        try
        {
            File.Copy(source, target, overwrite: false);
        }
        catch
        {
            // занятый файл подготовит сам первый запуск
        }
    }

    private static Stream OpenPayloadStream()
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        // The first manifest resource whose name ends in app-payload.zip is used, whatever
        // namespace prefix it carries.
        string? resource = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("app-payload.zip", StringComparison.OrdinalIgnoreCase));
        if (resource is not null)
        {
            return asm.GetManifestResourceStream(resource)
                   ?? throw new InvalidOperationException("Не удалось прочитать файлы приложения внутри установщика.");
        }

        // запасной путь — архив лежит рядом с установщиком
        string fallback = Path.Combine(AppContext.BaseDirectory, "app-payload.zip");
        if (File.Exists(fallback))
        {
            return File.OpenRead(fallback);
        }

        throw new InvalidOperationException(
            "Установщик повреждён: внутри нет файлов приложения. Скачайте его заново с downloads.example.");
    }

    private static string ResolveIconPath(string installDir)
    {
        string[] candidates =
        {
            Path.Combine(installDir, "Assets", "AppIcon.ico"),
            Path.Combine(installDir, "AppIcon.ico")
        };
        foreach (string candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // With no icon file found, the exe is used as the icon source, with index 0 as written by
        // the callers.
        return Path.Combine(installDir, "GarteRio.exe");
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // занят проводником — не критично
        }
    }

    private static bool SamePath(string a, string b)
    {
        try
        {
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Куда указывает ярлык .lnk. Через WScript, чтобы не тащить COM-проекцию в установщик.</summary>
    private static string? ReadShortcutTarget(string link)
    {
        // Returns null when WScript.Shell is unavailable or the shortcut cannot be read, and
        // callers then leave that shortcut alone.
        Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null)
        {
            return null;
        }

        dynamic? shell = Activator.CreateInstance(shellType);
        if (shell is null)
        {
            return null;
        }

        try
        {
            dynamic sc = shell.CreateShortcut(link);
            string? target = sc.TargetPath;
            return string.IsNullOrWhiteSpace(target) ? null : target;
        }
        catch
        {
            return null;
        }
        finally
        {
            // The COM object is released on every path, including when reading the shortcut fails.
            if (Marshal.IsComObject(shell))
            {
                Marshal.ReleaseComObject(shell);
            }
        }
    }

    private static void CreateShortcut(string shortcutPath, string targetExe, string installDir)
    {
        // When WScript.Shell is unavailable, no shortcut is made and no error is raised; failures
        // inside Save still propagate.
        Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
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
            Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetExe;
            shortcut.WorkingDirectory = installDir;
            shortcut.Description = ProductName;
            shortcut.IconLocation = $"{ResolveIconPath(installDir)},0";
            shortcut.Save();
        }
        finally
        {
            if (Marshal.IsComObject(shell))
            {
                Marshal.ReleaseComObject(shell);
            }
        }
    }
}
