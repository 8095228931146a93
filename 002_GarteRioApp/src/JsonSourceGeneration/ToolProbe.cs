using System.Diagnostics;
using GarteRio.Text;

namespace JsonSourceGeneration;

/// <summary>
/// Runs the outside curl program for the service checks: one request, the HTTP code, and whether the
/// connection was cut the way a DPI filter cuts it.
/// </summary>
internal static class ToolProbe
{
    /// <summary>curl exit codes for a stalled or reset transfer: timeout, send and receive failures, a broken TLS handshake.</summary>
    private static readonly int[] BlockedExitCodes = [28, 35, 55, 56];

    private const int TimeoutExitCode = 28;

    private static readonly Lazy<string?> CurlPath = new(FindCurl);

    public static bool IsAvailable => CurlPath.Value is not null;

    /// <summary>
    /// A browser-like GET: the variant goes out as Sec-Fetch-Site, the first extra host as Origin.
    /// </summary>
    public static Task<DpiProbeResult> RunProbeAsync(
        string url, string header, string[] extra, int timeoutSec, CancellationToken ct) =>
        RunCurlAsync(header, BuildArgs(url, header, extra, timeoutSec), null, ct);

    /// <summary>
    /// Posts the body to the host over HTTPS and reads at most readBytes of the answer. A filter that
    /// cuts connections after some kilobytes shows as a stalled or reset transfer.
    /// </summary>
    public static Task<DpiProbeResult> RunProbeWithDataAsync(
        string host, string header, string[] extra, byte[] body, int readBytes, int timeoutSec, CancellationToken ct)
    {
        var args = BuildArgs("https://" + host + "/", header, extra, timeoutSec);
        args.AddRange(["--data-binary", "@-", "-r", "0-" + (readBytes - 1)]);
        return RunCurlAsync(header, args, body, ct);
    }

    private static List<string> BuildArgs(string url, string header, string[] extra, int timeoutSec)
    {
        var args = new List<string>
        {
            "-s", "-o", OperatingSystem.IsWindows() ? "NUL" : "/dev/null",
            "-w", "%{http_code}",
            "-m", timeoutSec.ToString(),
            "-H", "Sec-Fetch-Site: " + header,
        };
        if (extra.Length > 0)
            args.AddRange(["-H", "Origin: https://" + extra[0]]);
        args.Add(url);
        return args;
    }

    private static async Task<DpiProbeResult> RunCurlAsync(
        string label, List<string> args, byte[]? body, CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo(CurlPath.Value ?? throw new InvalidOperationException("curl не найден"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardInput = body is not null,
        };
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);

        using var process = Process.Start(startInfo)
                            ?? throw new InvalidOperationException("curl не запустился");
        try
        {
            var output = process.StandardOutput.ReadToEndAsync(ct);
            if (body is not null)
            {
                try
                {
                    await process.StandardInput.BaseStream.WriteAsync(body, ct).ConfigureAwait(false);
                    process.StandardInput.Close();
                }
                catch (IOException)
                {
                    // curl stopped reading: its exit code tells why.
                }
            }

            var code = (await output.ConfigureAwait(false)).Trim();
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            if (process.ExitCode == 0)
                return new DpiProbeResult(label, code, false);

            // A failed transfer carries one of the two error markers instead of an HTTP code.
            return new DpiProbeResult(
                label,
                process.ExitCode == TimeoutExitCode ? StringTable.GetCachedString2740() : StringTable.GetCachedString2741(),
                BlockedExitCodes.Contains(process.ExitCode));
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            throw;
        }
    }

    private static string? FindCurl()
    {
        var fileName = OperatingSystem.IsWindows() ? "curl.exe" : "curl";
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir.Trim('"'), fileName);
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }
}
