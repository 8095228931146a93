using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using GarteRio.App.Services;
using GarteRio.Text;
using Xunit;

namespace GarteRio.Tests;

/// <summary>
/// The main view model's own WPF-free helpers: server pings and the elevated relaunch's resume.
/// The view model itself touches WPF and is followed through the code.
/// </summary>
public sealed class MainViewModelTests
{
    [Fact]
    public async Task TcpPing_ReachableServer_ShowsMillisecondsWithTheUnitThePingParserStrips()
    {
        // Port 0 lets the OS choose. Pending connections are queued without an Accept call, which
        // is enough for a TCP ping.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var display = await TcpPingService.PingDisplayAsync("127.0.0.1", port, serverSpeaksTcp: true);

            Assert.EndsWith(StringTable.jsu(), display);
            // The display is a number followed by the StringTable.jsu() suffix. Stripping the
            // suffix must leave a positive integer.
            Assert.True(int.Parse(display[..^StringTable.jsu().Length]) > 0);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task TcpPing_ClosedPort_IsUnreachableOnlyForTcpTransports()
    {
        var port = VpnLinksTests.FreePort();

        // A closed port gives different text depending on whether the server speaks TCP.
        Assert.Equal(StringTable.hdi(), await TcpPingService.PingDisplayAsync("127.0.0.1", port, serverSpeaksTcp: true));
        Assert.Equal(StringTable.gws(), await TcpPingService.PingDisplayAsync("127.0.0.1", port, serverSpeaksTcp: false));
    }

    [Fact]
    public async Task ElevatedCopy_FindsItsParentInTheResumeArguments_AndWaitsForItToExit()
    {
        // The parent exits after 0.5 s. WaitForExitAsync must return once it ends, well within the
        // 10 s limit.
        using var parent = Process.Start(new ProcessStartInfo("sleep", "0.5") { UseShellExecute = false })!;
        // The parent's pid follows the resume argument.
        string[] args = ["GarteRio.exe", AdminRelauncher.ResumeArgument, parent.Id.ToString()];

        var pid = AdminRelauncher.ParentProcessId(args);
        await AdminRelauncher.WaitForExitAsync(pid, TimeSpan.FromSeconds(10));

        Assert.Equal(parent.Id, pid);
        Assert.True(parent.HasExited);
        // Without the resume argument there is no parent pid.
        Assert.Null(AdminRelauncher.ParentProcessId(["GarteRio.exe", "--autostart"]));
    }
}
