/*
 * Checks a static update host for a newer version of the app, downloads and verifies the update
 * package, and hands installation to a cmd script that runs after the app exits. CheckAsync reads
 * latest.json under a base URL, reusing a cached ETag and cached version to skip re-reading
 * unchanged metadata, then compares versions with CompareVersion. DownloadUpdatePackageAsync
 * re-reads the same manifest, requires a valid ECDSA signature over version, filename and SHA-256
 * before downloading, and hashes the stream while writing it to the temp folder.
 * ApplyUpdatePackageAndRestartAsync takes that returned zip path, extracts it, starts the script
 * and shuts down the WPF application.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarteRio.App.Models;

namespace GarteRio.App.Services;

public sealed class AppUpdateService {
    // Public key for package signature verification.
    private const string PackageSigningPublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAETfIt0JdekEg52UaMR75BCfi9MnYW5VaLijGJ3vbhWoIpHZ/AY3myPw5ysT9Lw5hyi1V8BJtA1k/sKK6h0I/F6g==";

    /// <summary>
    /// Short-timeout client used only for the small latest.json HEAD and GET requests.
    /// </summary>
    private readonly HttpClient _httpClient = new() {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Separate client with a long timeout so large package downloads are not cut off by the
    /// 15-second metadata limit.
    /// </summary>
    private readonly HttpClient _downloadHttpClient = new() {
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>
    /// Case-insensitive camelCase binding lets manifest keys such as updateSha256 or UpdateSha256
    /// both fill UpdateManifest.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Returns the informational version without build metadata, so "1.4.2+abc123" becomes "1.4.2";
    /// this string is what CompareVersion sees as the current version.
    /// </summary>
    public string GetCurrentVersion() {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string? informationalVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informationalVersion)) {
            // The index must be greater than zero, so a string that starts with '+' is returned
            // whole rather than cut to empty.
            int metadataSeparatorIndex = informationalVersion.IndexOf('+');
            return metadataSeparatorIndex > 0
                ? informationalVersion[..metadataSeparatorIndex]
                : informationalVersion;
        }

        // ToString(3) gives major.minor.build; "0.0.0" is the final fallback when the assembly has
        // no version at all.
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    /// <summary>
    /// Install directory is the folder of the running executable; the update script copies into it
    /// and restarts GarteRio.exe from it.
    /// </summary>
    public static string GetInstallDirectory() {
        string? processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath)) {
            processPath = Assembly.GetExecutingAssembly().Location;
        }

        return Path.GetDirectoryName(processPath) ?? AppContext.BaseDirectory;
    }

    /// <summary>
    /// Tries up to three ways to learn the latest version: a conditional HEAD, an ETag match on
    /// that HEAD, and finally a GET that parses the manifest.
    /// </summary>
    public async Task<AppUpdateCheckResult> CheckAsync(
        string baseUrl,
        string? cachedEtag = null,
        string? cachedLatestVersion = null,
        CancellationToken ct = default) {
        string currentVersion = GetCurrentVersion();
        string normalizedBaseUrl = baseUrl.TrimEnd('/');
        string metadataUrl = $"{normalizedBaseUrl}/latest.json";

        using HttpRequestMessage headRequest = new(HttpMethod.Head, metadataUrl);
        // If-None-Match lets the server answer 304 when latest.json has not changed since the
        // cached ETag.
        if (!string.IsNullOrWhiteSpace(cachedEtag)) {
            headRequest.Headers.TryAddWithoutValidation("If-None-Match", cachedEtag);
        }

        using HttpResponseMessage headResponse = await _httpClient
            .SendAsync(headRequest, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);

        string? headEtag = NormalizeEtag(headResponse.Headers.ETag?.Tag);
        // A 304 can only be used when a cached version exists; the result then gets the default
        // download URL and size 0 because the manifest was not read.
        if (headResponse.StatusCode == HttpStatusCode.NotModified
            && !string.IsNullOrWhiteSpace(cachedLatestVersion)) {
            return BuildCheckResult(
                currentVersion,
                cachedLatestVersion,
                normalizedBaseUrl,
                cachedEtag,
                headResponse.Headers.ETag?.Tag);
        }

        // Covers servers that ignore If-None-Match but still return the same ETag; both sides are
        // normalized, so "\"abc\"" and "abc" count as equal.
        if (headResponse.IsSuccessStatusCode
            && !string.IsNullOrEmpty(headEtag)
            && headEtag == NormalizeEtag(cachedEtag)
            && !string.IsNullOrWhiteSpace(cachedLatestVersion)) {
            return BuildCheckResult(
                currentVersion,
                cachedLatestVersion,
                normalizedBaseUrl,
                headEtag,
                headEtag);
        }

        using HttpRequestMessage getRequest = new(HttpMethod.Get, metadataUrl);
        // The GET repeats the conditional header because the HEAD may have failed or returned no
        // ETag.
        if (!string.IsNullOrWhiteSpace(cachedEtag)) {
            getRequest.Headers.TryAddWithoutValidation("If-None-Match", cachedEtag);
        }

        using HttpResponseMessage response = await _httpClient.SendAsync(getRequest, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotModified
            && !string.IsNullOrWhiteSpace(cachedLatestVersion)) {
            return BuildCheckResult(
                currentVersion,
                cachedLatestVersion,
                normalizedBaseUrl,
                cachedEtag,
                cachedEtag);
        }

        // A 304 that reaches this point (no cached version) is not a 2xx status, so this throws
        // like any other failure.
        response.EnsureSuccessStatusCode();

        Stream contentStream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using (contentStream.ConfigureAwait(false)) {
            UpdateManifest manifest = await JsonSerializer
                .DeserializeAsync<UpdateManifest>(contentStream, s_jsonOptions, ct)
                .ConfigureAwait(false) ?? throw new InvalidOperationException("Invalid update metadata response.");

            // An empty version makes CompareVersion rank the latest below the current one, so no
            // update is reported.
            string latestVersion = (manifest.Version ?? string.Empty).Trim();
            string? newEtag = NormalizeEtag(response.Headers.ETag?.Tag);

            string updateFilename = string.IsNullOrWhiteSpace(manifest.UpdateFilename)
                ? "GarteRio_Update.zip"
                : manifest.UpdateFilename.Trim();
            string downloadUrl = $"{normalizedBaseUrl}/{updateFilename}";
            // UpdateSizeBytes is preferred; SizeBytes is used only when the update-specific size
            // is zero or negative.
            long downloadSize = manifest.UpdateSizeBytes > 0 ? manifest.UpdateSizeBytes : manifest.SizeBytes;

            return BuildCheckResult(
                currentVersion,
                latestVersion,
                normalizedBaseUrl,
                newEtag,
                newEtag,
                downloadUrl,
                downloadSize);
        }
    }

    /// <summary>
    /// Builds the result shared by every CheckAsync path; the returned Etag prefers the response
    /// value and falls back to the cached one.
    /// </summary>
    private static AppUpdateCheckResult BuildCheckResult(
        string currentVersion,
        string latestVersion,
        string normalizedBaseUrl,
        string? etag,
        string? responseEtag,
        string? downloadUrl = null,
        long sizeBytes = 0) {
        string updateFilename = "GarteRio_Update.zip";
        // Only the full-manifest path passes a download URL; cached paths get the default package
        // name under the base URL.
        downloadUrl ??= $"{normalizedBaseUrl}/{updateFilename}";

        // Equal versions count as not newer, so the summary reports the current version as latest.
        bool updateAvailable = IsSemverNewer(latestVersion, currentVersion);
        string summary;
        if (!updateAvailable) {
            summary = $"Current version is latest: {currentVersion}";
        }
        else {
            summary = $"A new version {latestVersion} is available (current: {currentVersion}).";
        }

        return new AppUpdateCheckResult {
            UpdateAvailable = updateAvailable,
            CurrentVersion = currentVersion,
            LatestVersion = latestVersion,
            DownloadUrl = downloadUrl,
            SizeBytes = sizeBytes,
            Summary = summary,
            Etag = responseEtag ?? etag
        };
    }

    /// <summary>
    /// Strips one pair of surrounding quotes so quoted and unquoted forms compare equal; weak tags
    /// such as W/"x" do not start with a quote and are returned unchanged.
    /// </summary>
    private static string? NormalizeEtag(string? etag) {
        if (string.IsNullOrWhiteSpace(etag)) {
            return null;
        }

        string value = etag.Trim();
        // A lone '"' starts and ends with a quote but has length 1, so the length check returns it
        // as-is instead of slicing out of range.
        if (!(value.StartsWith('"') && value.EndsWith('"') && value.Length >= 2)) {
            return value;
        }

        return value[1..^1];
    }

    /// <summary>
    /// Returns the path of a verified zip in the temp folder; the file is deleted and an exception
    /// thrown if its SHA-256 differs from the signed manifest.
    /// </summary>
    public async Task<string> DownloadUpdatePackageAsync(string downloadUrl, string version, IProgress<double>? progress, CancellationToken ct = default) {
        // Keeps the version safe inside a file name, e.g. "1.2/3" becomes "1.2_3"; an empty result
        // falls back to the unversioned name.
        string safeVersion = SanitizeForFilename(version);
        string tempPath = string.IsNullOrWhiteSpace(safeVersion)
            ? Path.Combine(Path.GetTempPath(), "GarteRio_Update.zip")
            : Path.Combine(Path.GetTempPath(), $"GarteRio_Update_{safeVersion}.zip");

        // A stale file left over from an earlier attempt is removed; a failed delete is ignored
        // because File.Create below truncates it anyway.
        if (File.Exists(tempPath)) {
            try { File.Delete(tempPath); } catch { }
        }

        (string expectedFilename, string expectedSha256)= await ReadAndVerifyMetadataAsync(downloadUrl, ct);

        // Use the trusted filename from metadata for path reconstruction, not the untrusted URL segment.
        downloadUrl = downloadUrl.Substring(0, downloadUrl.LastIndexOf('/') + 1) + Uri.EscapeDataString(expectedFilename);

        // Initialize hash computation while streaming to keep I/O and CPU work in one pass.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using HttpResponseMessage response = await _downloadHttpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // Without a Content-Length header totalBytes stays 0 and no percentages are reported until
        // the final 100.
        var totalBytes = response.Content.Headers.ContentLength ?? 0L;
        using Stream responseStream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var fileStream = File.Create(tempPath);
        byte[] buffer = new byte[128 * 1024];
        long readSoFar = 0;
        int read;

        while ((read = await responseStream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0) {
            // Use WriteAsync(ReadOnlyMemory<byte>) to honor cancellation tokens safely.
            await fileStream.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            // The hash receives exactly the bytes just written, so the digest matches the file on
            // disk.
            hash.AppendData(buffer, 0, read);

            readSoFar += read;
            if (totalBytes > 0) {
                // Reports a percentage; for example, 64 MiB read of 128 MiB gives 50.
                progress?.Report((readSoFar * 100.0) / totalBytes);
            }
        }

        await fileStream.FlushAsync(ct).ConfigureAwait(false);
        fileStream.Close(); // Explicit close for safety

        // Verify Hash
        string actualSha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        // Both sides are lowercase hex: the actual value is lowered above and the expected value
        // is lowered in ReadAndVerifyMetadataAsync.
        if (actualSha256 != expectedSha256) {
            // Ensure we don't leave a tampered or corrupted downloaded file behind to prevent it from being accidentally applied.
            try { File.Delete(tempPath); } catch { }
            throw new InvalidOperationException("Downloaded update package failed integrity verification.");
        }

        // Also covers downloads with no Content-Length, which never reported progress inside the
        // loop.
        progress?.Report(100);
        return tempPath;
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; after the script starts, the application is
    /// shut down, so callers should not expect to continue afterwards.
    /// </summary>
    public Task<bool> ApplyUpdatePackageAndRestartAsync(string zipPath, CancellationToken ct = default) {
        var currentDir = GetInstallDirectory();

        // Use Path.GetTempPath() for secure and space-managed extraction.
        var extractDir = Path.Combine(Path.GetTempPath(), $"GarteRio_Update_{Guid.NewGuid():N}");
        // A fresh GUID-named folder per call keeps extractions from different attempts apart.
        Directory.CreateDirectory(extractDir);

        // overwriteFiles guards against entries that repeat inside the zip, since the folder
        // itself is new.
        ZipFile.ExtractToDirectory(zipPath, extractDir, overwriteFiles: true);
        // The script restarts GarteRio.exe from the install folder, so a package without it is
        // rejected before anything is copied.
        if (!File.Exists(Path.Combine(extractDir, "GarteRio.exe"))) {
            throw new InvalidOperationException(
                 "Update package does not contain required executable GarteRio.exe.");
        }

        // The update script lives in the writable temp directory instead of next to the executable.
        var scriptPath = Path.Combine(Path.GetTempPath(), "garterio-update.cmd");
        // The script receives both folders; it copies from the extraction folder into the install
        // folder.
        var script = BuildUpdateScript(currentDir, extractDir);

        File.WriteAllText(scriptPath, script, Encoding.UTF8);

        // The script is launched before shutdown; its two-second wait gives this process time to
        // exit and release its files before xcopy overwrites them.
        Process.Start(new ProcessStartInfo {
            FileName = "cmd.exe",
            Arguments = "/c \"" + scriptPath + "\"",
            UseShellExecute = false,
            CreateNoWindow = true
        });

        // Shutdown ends the WPF app so the script can replace its files.
        System.Windows.Application.Current.Shutdown();
        return Task.FromResult(true);
    }

    /// <summary>
    /// Produces the batch text; doubled quotes keep a '"' in either path from ending the quoted set
    /// values early.
    /// </summary>
    private static string BuildUpdateScript(string currentDir, string extractDir) {
        var currentDirEscaped = currentDir.Replace("\"", "\"\"");
        var extractDirEscaped = extractDir.Replace("\"", "\"\"");

        // The script adds a trailing backslash so "UPDATE_DIR\*" and "APP_DIR\GarteRio.exe" join
        // correctly, copies all subfolders with overwrite (/e /y), starts the app, removes the
        // extraction folder, and finally deletes itself through %~f0.
        return $$"""
@echo off
setlocal EnableDelayedExpansion
set "APP_DIR={{currentDirEscaped}}"
set "UPDATE_DIR={{extractDirEscaped}}"
set "APP_DIR_NORM=!APP_DIR!"
set "UPDATE_DIR_NORM=!UPDATE_DIR!"
if "!APP_DIR_NORM:~-1!" neq "\" set "APP_DIR_NORM=!APP_DIR_NORM!\"
if "!UPDATE_DIR_NORM:~-1!" neq "\" set "UPDATE_DIR_NORM=!UPDATE_DIR_NORM!\"
timeout /t 2 /nobreak >nul
xcopy /e /y /q /i "!UPDATE_DIR_NORM!*" "!APP_DIR_NORM!" >nul 2>&1
start "" "!APP_DIR_NORM!GarteRio.exe"
rmdir /s /q "!UPDATE_DIR_NORM!"
del "%~f0"
endlocal
""";
    }

    private static bool IsSemverNewer(string candidate, string current) {
        // Strictly greater only; equal versions return false.
        return CompareVersion(candidate, current) > 0;
    }

    /// <summary>
    /// Returns negative, zero or positive; a blank string sorts below any non-blank one, and two
    /// blanks are equal.
    /// </summary>
    private static int CompareVersion(string lhs, string rhs) {
        if (string.IsNullOrWhiteSpace(lhs)) {
            return string.IsNullOrWhiteSpace(rhs) ? 0 : -1;
        }

        if (string.IsNullOrWhiteSpace(rhs)) {
            return 1;
        }

        (string lhsBase, int lhsRevision) = ParseVersionParts(lhs);
        (string rhsBase, int rhsRevision) = ParseVersionParts(rhs);

        // Numeric comparison after padding, so "1.10" becomes "1.10.0" and beats "1.9.0", which a
        // string comparison would get wrong.
        if (Version.TryParse(NormalizeVersionBase(lhsBase), out Version? lv)
            && Version.TryParse(NormalizeVersionBase(rhsBase), out Version? rv)) {
            int result = lv.CompareTo(rv);
            if (result != 0) {
                return result;
            }
        }
        else {
            // Used when either base fails to parse, e.g. "1.2.x"; the comparison is then character
            // by character, ignoring case.
            int ordinalResult = string.Compare(lhsBase, rhsBase, StringComparison.OrdinalIgnoreCase);
            if (ordinalResult != 0) {
                return ordinalResult;
            }
        }

        // The revision only breaks ties: "1.2.0-R3" is newer than "1.2.0-R2", while "1.2.0-beta"
        // has revision 0 and equals "1.2.0".
        return lhsRevision.CompareTo(rhsRevision);
    }

    /// <summary>
    /// Splits at the first '-'; a '-' at index 0 is not treated as a separator, so "-5" stays the
    /// whole base.
    /// </summary>
    private static (string baseVersion, int revision) ParseVersionParts(string version) {
        string trimmed = version.Trim();
        int suffixIndex = trimmed.IndexOf('-');
        string baseVersion = suffixIndex > 0 ? trimmed[..suffixIndex] : trimmed;
        int revision = 0;

        if (suffixIndex > 0 && suffixIndex < trimmed.Length - 1) {
            string suffix = trimmed[(suffixIndex + 1)..];
            // "R12" or "r12" gives 12 and plain digits such as "7" give 7; a bare "R" falls to the
            // else branch, fails to parse and leaves 0.
            if (suffix.Length > 1 && (suffix[0] == 'R' || suffix[0] == 'r')) {
                string trimmedSuffix = suffix[1..];
                if (int.TryParse(trimmedSuffix, out int parsed)) {
                    revision = parsed;
                }
            }
            else if (int.TryParse(suffix, out int parsed)) {
                revision = parsed;
            }
        }

        return (baseVersion, revision);
    }

    private static string NormalizeVersionBase(string version) {
        // Pads one or two segments to three because Version.TryParse rejects a single number, so
        // "2" becomes "2.0.0".
        string[] segments = version.Split('.', StringSplitOptions.RemoveEmptyEntries);
        return segments.Length switch {
            1 => segments[0] + ".0.0",
            2 => segments[0] + "." + segments[1] + ".0",
            _ => version
        };
    }

    /// <summary>
    /// Replaces every character except letters, digits, '-', '.' and '_' with '_', so the result
    /// contains no path separators.
    /// </summary>
    private static string SanitizeForFilename(string? value) {
        if (string.IsNullOrWhiteSpace(value)) {
            return string.Empty;
        }

        string trimmed = value.Trim();
        var chars = trimmed
            .Select(chr => char.IsLetterOrDigit(chr) || chr == '-' || chr == '.' || chr == '_' ? chr : '_')
            .ToArray();
        return new string(chars);
    }

    private async Task<(string filename, string sha256)> ReadAndVerifyMetadataAsync(string downloadUrl, CancellationToken ct) {
        // The package URL must contain a '/', since the manifest is read from the same folder.
        int separatorIndex = downloadUrl.LastIndexOf('/');
        if (separatorIndex < 0) {
            throw new InvalidOperationException(
                "Cannot derive metadata URL (missing / in downloadUrl).");
        }

        // The metadata URL is built from everything before the last '/' in downloadUrl, so the
        // manifest read here is the one the signature covers; the filename it returns replaces the
        // one in downloadUrl.
        string metadataUrl = $"{downloadUrl[..separatorIndex]}/latest.json";

        using HttpResponseMessage response = await _httpClient.GetAsync(metadataUrl, ct);
        response.EnsureSuccessStatusCode();
        string json = await response.Content.ReadAsStringAsync(ct);

        UpdateManifest manifest = JsonSerializer.Deserialize<UpdateManifest>(json, s_jsonOptions) 
            ?? throw new InvalidOperationException("Invalid metadata format.");

        // The same default file name as CheckAsync, so the signed filename matches the one the
        // download URL was built from.
        string updateFilename = string.IsNullOrWhiteSpace(manifest.UpdateFilename) ? "GarteRio_Update.zip" : manifest.UpdateFilename.Trim();
        string expectedSha256 = (manifest.UpdateSha256 ?? string.Empty).Trim().ToLowerInvariant();

        // A SHA-256 hex digest is 64 characters; any other length skips signature checking and
        // falls through to the throw.
        if (expectedSha256.Length == 64) {
            if (!string.IsNullOrWhiteSpace(manifest.Signature)) {
                // Signed text is version, filename and hash joined by "\n", e.g.
                // "2.1.0\nGarteRio_Update.zip\n" plus the 64 hex digits; the version is used
                // untrimmed, and null becomes empty.
                string signedPayload = $"{manifest.Version}\n{updateFilename}\n{expectedSha256}";
                if (VerifyPackageSignature(signedPayload, manifest.Signature)) {
                    return (updateFilename, expectedSha256);
                }
            }
        }

        // Every path other than a verified signature ends here, so a package is never downloaded
        // without a signed hash.
        throw new InvalidOperationException("Signature verification required. Metadata missing or signature is invalid.");
    }

    /// <summary>
    /// Verifies an ECDSA signature over the UTF-8 payload with SHA-256 using the embedded SPKI key;
    /// the byte[] VerifyData overload expects the IEEE P1363 (r||s) signature format.
    /// </summary>
    private static bool VerifyPackageSignature(string signedPayload, string signatureBase64) {
        try {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PackageSigningPublicKeySpkiBase64), out _);
            byte[] data = Encoding.UTF8.GetBytes(signedPayload);
            byte[] signature = Convert.FromBase64String(signatureBase64);
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch (FormatException) {
            // Malformed Base64 in the signature returns false instead of throwing.
            return false;
        }
        catch (CryptographicException) {
            // A key that cannot be imported or a signature of the wrong size also counts as
            // invalid.
            return false;
        }
    }

    /// <summary>
    /// Shape of latest.json as read by both CheckAsync and ReadAndVerifyMetadataAsync; missing keys
    /// leave nulls or zeros, which callers replace with defaults.
    /// </summary>
    private sealed class UpdateManifest {
        public string? Version { get; set; }

        public string? Filename { get; set; }

        public string? UpdateFilename { get; set; }

        public long SizeBytes { get; set; }

        public long UpdateSizeBytes { get; set; }

        public string? UpdateSha256 { get; set; }

        public string? Signature { get; set; }
    }
}
