/*
 * Persists the list of VlessProfile objects as indented JSON in a profiles.json file under the
 * user's application-data folder, run through ProtectionHelper before writing. The constructor
 * fixes the path and copies a file from a legacy folder only when no current file exists.
 * LoadAsync returns an empty list for a missing, empty or unreadable file. It also rewrites plain
 * JSON found on disk in protected form before parsing it. SaveAsync overwrites the whole file on
 * every call.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using GarteRio.App.Models;
using JsonSourceGeneration;

namespace GarteRio.App.Services;

public sealed class VlessConfigStore
{
    private readonly string _filePath;

    public VlessConfigStore()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "vlessform");
        Directory.CreateDirectory(folder);
        _filePath = Path.Combine(folder, "profiles.json");
        // Runs after _filePath is assigned, because migration checks and writes that path.
        MigrateLegacyProfilesIfNeeded();
    }

    private void MigrateLegacyProfilesIfNeeded()
    {
        // An existing current file always wins, so the legacy copy is never merged into it or
        // copied over it.
        if (File.Exists(_filePath))
        {
            return;
        }

        var legacyPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NullVport",
            "profiles.json");
        if (!File.Exists(legacyPath))
        {
            return;
        }

        File.Copy(legacyPath, _filePath);
    }

    public async Task<List<VlessProfile>> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_filePath))
        {
            return [];
        }

        var raw = await File.ReadAllBytesAsync(_filePath, cancellationToken);
        if (raw.Length == 0)
        {
            return [];
        }

        // Null means the bytes were neither JSON nor unprotectable, so unreadable data yields an
        // empty list instead of an exception.
        var decrypted = await TryUnprotectFromDiskAsync(raw, cancellationToken);
        if (decrypted is null)
        {
            return [];
        }

        return JsonSerializer.Deserialize<List<VlessProfile>>(decrypted, JsonOptions) ?? [];
    }

    public async Task SaveAsync(IEnumerable<VlessProfile> profiles, CancellationToken cancellationToken = default)
    {
        // ToList enumerates the incoming sequence once, so a lazy query is materialized before it
        // is serialized.
        var json = JsonSerializer.Serialize(profiles.ToList(), JsonOptions);
        var plain = Encoding.UTF8.GetBytes(json);
        var protectedBytes = ProtectionHelper.Protect(plain);
        await File.WriteAllBytesAsync(_filePath, protectedBytes, cancellationToken);
    }

    private async Task<byte[]?> TryUnprotectFromDiskAsync(byte[] raw, CancellationToken cancellationToken)
    {
        if (ProtectionHelper.LooksLikeJson(raw))
        {
            // Plain JSON on disk is saved back in protected form, so the next load takes the
            // Unprotect path. This load still returns the original bytes.
            await File.WriteAllBytesAsync(_filePath, ProtectionHelper.Protect(raw), cancellationToken);
            return raw;
        }

        try
        {
            return ProtectionHelper.Unprotect(raw);
        }
        catch
        {
            return null;
        }
    }

    public static bool IsValidShareLink(string uri) => ProxyUriValidator.IsSupportedShareLink(uri);

    public static bool IsValidProxyInput(string input) => ProxyUriValidator.IsValidProxyInput(input);

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
