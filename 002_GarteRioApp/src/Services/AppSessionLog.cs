namespace GarteRio.App.Services;

/// <summary>
/// The session log. Every line is kept in memory for the log panel and written to
/// connection-log.txt in LogDirectory. Errors also go to error-log.txt and raw engine output to
/// core-log.txt: these are the files ErrorCatalog's log hints name. Each file starts afresh with
/// the first line of a session.
/// </summary>
public sealed class AppSessionLog
{
    public const string TagVpn = "VPN";

    private const string ErrorFileName = "error-log.txt";
    private const string CoreFileName = "core-log.txt";

    /// <summary>The panel reloads the whole text on each change, so memory keeps the latest lines only.</summary>
    private const int MaxLines = 5000;

    private readonly object _gate = new();
    private readonly List<string> _lines = new();
    private readonly HashSet<string> _startedFiles = new(StringComparer.OrdinalIgnoreCase);

    public static AppSessionLog Instance { get; } = new();

    private AppSessionLog()
    {
        LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ProductBranding.ProductName,
            "logs");
        SessionFilePath = Path.Combine(LogDirectory, "connection-log.txt");
    }

    /// <summary>Raised after each new line and after Clear, on the writing thread.</summary>
    public event Action? Changed;

    public string LogDirectory { get; }

    public string SessionFilePath { get; }

    public void Info(string category, string message) => Write("INFO", category, message, null);

    public void Warn(string category, string message) => Write("WARN", category, message, null);

    public void Error(string category, string message) => Write("ERROR", category, message, ErrorFileName);

    public void Exception(string category, Exception ex, string? context = null)
        => Error(category, string.IsNullOrEmpty(context) ? ex.ToString() : context + ": " + ex);

    /// <summary>One raw output line of a child process.</summary>
    public void AppendExternal(string channel, string line) => Write("OUT", channel, line, CoreFileName);

    public string GetText()
    {
        lock (_gate)
            return string.Join(Environment.NewLine, _lines);
    }

    /// <summary>Empties the panel; the files keep the session.</summary>
    public void Clear()
    {
        lock (_gate)
            _lines.Clear();
        Changed?.Invoke();
    }

    /// <summary>Writes the current log text to a new file in LogDirectory and returns its path.</summary>
    public async Task<string> ExportCopyAsync()
    {
        Directory.CreateDirectory(LogDirectory);
        var path = Path.Combine(LogDirectory, $"diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        await File.WriteAllTextAsync(path, GetText());
        return path;
    }

    private void Write(string level, string category, string message, string? extraFileName)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] [{category}] {message}";
        lock (_gate)
        {
            _lines.Add(line);
            if (_lines.Count > MaxLines)
                _lines.RemoveRange(0, _lines.Count - MaxLines);

            // A log that cannot be written must not break the caller; the line stays in memory.
            try
            {
                Directory.CreateDirectory(LogDirectory);
                WriteToFile(SessionFilePath, line);
                if (extraFileName is not null)
                    WriteToFile(Path.Combine(LogDirectory, extraFileName), line);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        Changed?.Invoke();
    }

    private void WriteToFile(string path, string line)
    {
        if (_startedFiles.Add(path))
            File.WriteAllText(path, line + Environment.NewLine);
        else
            File.AppendAllText(path, line + Environment.NewLine);
    }
}

/// <summary>Session log categories.</summary>
public static class AppLogCategory
{
    public const string Vpn = AppSessionLog.TagVpn;
}
