using System.Text.Json;
using GarteRio.App.Models;

namespace GarteRio.App.Services;

/// <summary>
/// Keeps AppSettings as JSON in settings.json under the app's data folder. A missing or
/// unreadable file loads as new settings.
/// </summary>
public sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Many saves are started without being awaited; one at a time reaches the file.</summary>
    private static readonly SemaphoreSlim WriteGate = new(1, 1);

    private readonly string _filePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        ProductBranding.ProductName,
        "settings.json");

    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await using var stream = File.OpenRead(_filePath);
            return await JsonSerializer.DeserializeAsync<AppSettings>(stream, JsonOptions, cancellationToken)
                   ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        // Serialized on the caller's thread, so the file gets the settings as they were at the call.
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        await WriteGate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            await File.WriteAllTextAsync(_filePath, json, cancellationToken);
        }
        finally
        {
            WriteGate.Release();
        }
    }
}
