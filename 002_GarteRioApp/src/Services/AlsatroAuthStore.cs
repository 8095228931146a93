/*
 * Keeps one auth session per Windows user as indented JSON, encrypted with DPAPI, in a file under
 * the roaming application-data folder. SaveAsync serializes and encrypts the session, LoadAsync
 * reverses those steps, and ClearAsync deletes the file. The constructor sets the path and creates
 * the folder before any of these run.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarteRio.Text;

namespace GarteRio.App.Services;

public sealed class AlsatroAuthStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string storePath;

    public AlsatroAuthStore()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.gtp());
        Directory.CreateDirectory(folder);
        storePath = Path.Combine(folder, StringTable.hso());
    }

    public async Task<AlsatroAuthSession?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(storePath)) return null;
        var encrypted = await File.ReadAllBytesAsync(storePath, cancellationToken);
        if (encrypted.Length == 0) return null;
        try
        {
            // CurrentUser scope lets only the same Windows account decrypt; any decrypt or JSON
            // failure falls to the catch and reads as no session.
            var raw = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<AlsatroAuthSession>(Encoding.UTF8.GetString(raw), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    public async Task SaveAsync(AlsatroAuthSession session, CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(session, JsonOptions);
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
        // Replaces the whole file on each save, so only the latest session is kept.
        await File.WriteAllBytesAsync(storePath, encrypted, cancellationToken);
    }

    public Task ClearAsync()
    {
        if (File.Exists(storePath)) File.Delete(storePath);
        return Task.CompletedTask;
    }
}

public sealed class AlsatroAuthSession
{
    public string AccessToken { get; set; } = StringTable.guh();
    public string RefreshToken { get; set; } = StringTable.guh();
    /// <summary>
    /// Set at construction; on load, the stored value replaces it when the JSON contains one.
    /// </summary>
    public DateTime SavedAtUtc { get; set; } = DateTime.UtcNow;
    public Guid? PendingOrderId { get; set; }
}
