/*
 * Runs the firmware service against a python package server on a local port, found through the
 * BRATETO_FIRMWARE_API environment variable. One test lists the server's versions newest first,
 * with only the newest marked current. Another runs a full update to a connected saber and checks
 * that every update step was reported and the saber then reports the new version. A third points
 * the setting at an address with nothing listening and expects an empty version list and a
 * disabled Start Update button in the dialog.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Bunit;
using MudBlazor;
using ZalmeVan.MauiConfigurator.Components.Shared;
using ZalmeVan.MauiConfigurator.Services;

namespace ZalmeVan.MauiConfigurator.Tests;

public class FirmwareTests
{
    /// <summary>Starts the firmware package server stand-in on a free port and points the setting at it.</summary>
    private static FirmwareServer StartServer()
    {
        // Binding port 0 lets the OS choose a free port. The listener is stopped at once so the
        // server can bind that same port.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = Process.Start(new ProcessStartInfo("python3", ["stubs/firmware/server.py", "--port", port.ToString()])
        {
            WorkingDirectory = TestHost.Root,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // The variable is process-wide, so each test that starts a server overwrites the value
        // left by the one before.
        Environment.SetEnvironmentVariable("BRATETO_FIRMWARE_API", $"http://127.0.0.1:{port}/api/");
        // Polls until the server accepts a TCP connection, so the first API call does not arrive
        // before it is listening.
        TestHost.Until(() =>
        {
            using var client = new TcpClient();
            try { client.Connect(System.Net.IPAddress.Loopback, port); return true; } catch { return false; }
        });
        return new FirmwareServer(server);
    }

    /// <summary>
    /// Killing the process on Dispose ends the server when the test's using scope closes, even
    /// after a failed assertion.
    /// </summary>
    private sealed class FirmwareServer(Process process) : IDisposable
    {
        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }

    [Fact]
    public async Task TheVersionsAreTheServersPackagesWithTheNewestCurrent()
    {
        await using var host = new TestHost(startSaber: false);
        using var server = StartServer();
        var versions = await host.Get<BratetoFirmwareService>().GetVersionsAsync();

        // The order is newest first, so the single current version is also the first one listed.
        Assert.Equal(["v2.1", "v2.0", "v1.9"], versions.Select(v => v.VersionName));
        Assert.Equal(["v2.1"], versions.Where(v => v.CurrentVersion).Select(v => v.VersionName));
    }

    [Fact]
    public async Task AFullUpdateReachesCompleteAndTheSaberRunsTheNewVersion()
    {
        await using var host = new TestHost();
        using var server = StartServer();
        await host.ConnectAsync();
        var service = host.Get<BratetoFirmwareService>();
        var newest = (await service.GetVersionsAsync()).Single(v => v.CurrentVersion);
        var steps = new List<FirmwareUpdateStep>();

        // SyncProgress calls back on the reporting thread. A Progress<T> would post its callbacks,
        // so steps could still be missing when RunUpdateAsync returns.
        await service.RunUpdateAsync(newest, new SyncProgress(p => steps.Add(p.Step)), CancellationToken.None);

        Assert.Equal(FirmwareUpdateStep.Complete, steps.Last());
        // Distinct().Order() equal to all enum values means every step was reported at least once,
        // whatever the repeats.
        Assert.Equal(Enum.GetValues<FirmwareUpdateStep>(), steps.Distinct().Order());
        Assert.Equal("v2.1", host.Connection.FirmwareVersion);
        // The firmware file copied to the card must be gone once the update completes.
        Assert.False(File.Exists(Path.Combine(host.Card, "fw.dat")));
    }

    [Fact]
    public async Task WithTheServerOutOfReachStartStaysDisabled()
    {
        await using var host = new TestHost();
        // Set before the connect, so the service reads this address when the versions are asked
        // for.
        Environment.SetEnvironmentVariable("BRATETO_FIRMWARE_API", "http://127.0.0.1:9/api/");
        await host.ConnectAsync();
        var dialogs = host.Render<MudDialogProvider>();

        Assert.Empty(await host.Get<BratetoFirmwareService>().GetVersionsAsync());
        await dialogs.InvokeAsync(() => host.Get<IDialogService>().ShowAsync<FirmwareUpdateDialog>("Firmware update"));

        dialogs.WaitForAssertion(() => Assert.True(dialogs.FindAll("button").Single(b => b.TextContent.Contains("Start Update")).HasAttribute("disabled")));
    }

    /// <summary>
    /// Reports each value synchronously through the given action.
    /// </summary>
    private sealed class SyncProgress(Action<FirmwareUpdateProgress> report) : IProgress<FirmwareUpdateProgress>
    {
        public void Report(FirmwareUpdateProgress value) => report(value);
    }
}
