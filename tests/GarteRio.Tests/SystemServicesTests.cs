using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarteRio.App.Models;
using GarteRio.App.Services;
using GarteRio.Text;
using Xunit;

namespace GarteRio.Tests;

public class SystemServicesTests
{
    [Fact]
    public async Task UpdateCheckReadsTheFeedAndAnswersFromItsEtagNextTime()
    {
        using var feed = new UpdateFeed(Encoding.UTF8.GetBytes("package"));
        var settings = new AppSettings { AlsatroApiBaseUrl = feed.BaseUrl };
        var service = new AppUpdateService();

        var first = await service.CheckAsync(settings.AlsatroApiBaseUrl);
        Assert.True(first.UpdateAvailable);
        Assert.Equal(UpdateFeed.Version, first.LatestVersion);
        Assert.Equal(feed.BaseUrl + "/GarteRio_Update.zip", first.DownloadUrl);
        Assert.Equal(7, first.SizeBytes);
        Assert.Equal("v1", first.Etag);

        var second = await service.CheckAsync(settings.AlsatroApiBaseUrl, first.Etag, first.LatestVersion);
        Assert.True(second.UpdateAvailable);
        Assert.Equal(1, feed.Count("GET /updates/latest.json"));
    }

    [Fact]
    public async Task DownloadRefusesAPackageWhoseSignatureDoesNotVerify()
    {
        // The metadata names the package with its true size and SHA-256; only the signature is not the vendor's.
        using var feed = new UpdateFeed(Encoding.UTF8.GetBytes("a package with the right size and hash"));
        var service = new AppUpdateService();
        var check = await service.CheckAsync(feed.BaseUrl);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => service.DownloadUpdatePackageAsync(check.DownloadUrl, check.LatestVersion, null));

        Assert.Contains("Signature verification required", ex.Message);
        // The download reads the signed metadata beside the package (not at "http:/latest.json"), then stops.
        Assert.Equal(2, feed.Count("GET /updates/latest.json"));
        Assert.Equal(0, feed.Count("GET /updates/GarteRio_Update.zip"));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), $"GarteRio_Update_{UpdateFeed.Version}.zip")));
    }

    [Fact]
    public async Task UpdatePackageHoldingGarteRioExeIsAppliedAndRestartsIt()
    {
        var dir = Directory.CreateTempSubdirectory("garterio-package-").FullName;
        var zip = Path.Combine(dir, "update.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            archive.CreateEntry("GarteRio.exe");

        // The package passes the exe check and the script is written; here only starting cmd.exe fails.
        await Assert.ThrowsAsync<Win32Exception>(() => new AppUpdateService().ApplyUpdatePackageAndRestartAsync(zip));

        var scriptPath = Path.Combine(Path.GetTempPath(), "garterio-update.cmd");
        var script = File.ReadAllText(scriptPath);
        Assert.Contains("start \"\" \"!APP_DIR_NORM!GarteRio.exe\"", script);

        var updateDir = script.Split('\n').First(l => l.StartsWith("set \"UPDATE_DIR=")).Trim()[16..^1];
        Directory.Delete(updateDir, true);
        Directory.Delete(dir, true);
        File.Delete(scriptPath);
    }

    [Fact]
    public void ShortcutIconFallsBackToTheInstalledGarteRioExe()
    {
        var dir = Directory.CreateTempSubdirectory("garterio-install-").FullName;
        var exe = Path.Combine(dir, "GarteRio.exe");
        File.WriteAllBytes(exe, []);

        Assert.Equal(exe, AppShortcutService.ResolveIconPath(dir));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void UnreadToastIsRestoredOnTheNextStartUntilDismissed()
    {
        var dir = Directory.CreateTempSubdirectory("garterio-toast-").FullName;
        var path = Path.Combine(dir, "toast.json");
        var first = new AppToastController();
        first.ConfigurePersistence(path);
        var changed = 0;
        first.Changed += () => changed++;

        first.Show("Нет соединения с сервером", AppToastKind.Error);
        Assert.Equal(1, changed);

        var next = new AppToastController();
        next.ConfigurePersistence(path);
        Assert.True(next.TryRestoreUnread());
        Assert.Equal(("Нет соединения с сервером", AppToastKind.Error, true), (next.Message, next.Kind, next.IsVisible));

        next.Dismiss();
        var third = new AppToastController();
        third.ConfigurePersistence(path);
        Assert.False(third.TryRestoreUnread());
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ApiErrorsReadAsUserTexts()
    {
        Assert.Equal(StringTable.MessageA2(), AppUserErrors.FromException(new AlsatroApiException("unauthorized", 401)));
        Assert.Equal(StringTable.MessageA1(), AppUserErrors.FromException(new AlsatroApiException("rejected", 400, StringTable.ApiCode1())));
        Assert.Equal(StringTable.MessageN1(), AppUserErrors.FromException(new HttpRequestException("connection refused")));
    }

    [Fact]
    public void EnvironmentErrorsReadAsCatalogueEntries()
    {
        var tun = WorkEnvironmentErrorHelper.ExplainVpn(new UnauthorizedAccessException("Access is denied."));
        Assert.Contains(ErrorCatalog.Find(ErrorCatalog.VpnTunBlocked)!.Title, tun);
        var dpi = WorkEnvironmentErrorHelper.ExplainDpi(new IOException("Failed to open the WinDivert device"));
        Assert.Contains(ErrorCatalog.Find(ErrorCatalog.DpiDriverProblem)!.Title, dpi);
        var server = WorkEnvironmentErrorHelper.ExplainGeneric(new HttpRequestException("No route to host"));
        Assert.Contains(ErrorCatalog.Find(ErrorCatalog.VpnServerUnreachable)!.Title, server);
        Assert.Equal(ErrorCatalog.OperationCancelled, WorkEnvironmentErrorHelper.ExplainGeneric(new TaskCanceledException()));
    }

    [Fact]
    public void DpiSignatureAndBlockedServiceErrorsAreNotShadowedByTheBroadDriverCheck()
    {
        var signature = WorkEnvironmentErrorHelper.ExplainDpi(new IOException(@"C:\Windows\System32\CodeIntegrity 31/hash/windivert64.sys"));
        Assert.Contains(ErrorCatalog.Find(ErrorCatalog.DpiSignatureInvalid)!.Title, signature);
        var blocked = WorkEnvironmentErrorHelper.ExplainDpi(new IOException("WinDivert: Access is denied (kaspersky)"));
        Assert.Contains(ErrorCatalog.Find(ErrorCatalog.DpiServiceBlocked)!.Title, blocked);
    }

    [Fact]
    public void VpnFailureNamesARunningConflictingProgram()
    {
        var dir = Directory.CreateTempSubdirectory("garterio-conflict-").FullName;
        var fake = Path.Combine(dir, "goodbyedpi");
        File.CreateSymbolicLink(fake, "/bin/sleep");
        using var process = Process.Start(fake, "30");
        try
        {
            var text = WorkEnvironmentErrorHelper.ExplainVpn(new IOException("sing-box exited with code 1"));
            Assert.Equal(ErrorCatalog.Message(ErrorCatalog.ServicesConflict), text);
        }
        finally
        {
            process.Kill();
            process.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    /// <summary>latest.json (with an ETag) and the package, served on loopback as the update server would.</summary>
    private sealed class UpdateFeed : IDisposable
    {
        public const string Version = "999.0.0";
        private readonly HttpListener listener = new();
        private readonly ConcurrentQueue<string> requests = new();
        private readonly byte[] package;
        private readonly byte[] metadata;

        public UpdateFeed(byte[] package)
        {
            this.package = package;
            var port = VpnLinksTests.FreePort();
            BaseUrl = $"http://127.0.0.1:{port}/updates";
            metadata = JsonSerializer.SerializeToUtf8Bytes(new
            {
                version = Version,
                updateFilename = "GarteRio_Update.zip",
                sizeBytes = package.Length,
                updateSizeBytes = package.Length,
                updateSha256 = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(),
                // A well-formed P-256 signature (r||s) that no key of the vendor made.
                signature = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64))
            });
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public string BaseUrl { get; }

        public int Count(string request) => requests.Count(r => r == request);

        private async Task ServeAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { return; }

                var request = context.Request;
                var response = context.Response;
                var path = request.Url!.AbsolutePath;
                requests.Enqueue(request.HttpMethod + " " + path);
                byte[]? body = path switch
                {
                    "/updates/latest.json" => metadata,
                    "/updates/GarteRio_Update.zip" => package,
                    _ => null
                };
                if (path == "/updates/latest.json")
                {
                    response.Headers["ETag"] = "\"v1\"";
                    if (request.Headers["If-None-Match"]?.Trim('"') == "v1")
                    {
                        response.StatusCode = 304;
                        body = [];
                    }
                }

                if (body is null)
                    response.StatusCode = 404;
                var send = request.HttpMethod == "HEAD" || body is null ? [] : body;
                response.ContentLength64 = send.Length;
                await response.OutputStream.WriteAsync(send);
                response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
