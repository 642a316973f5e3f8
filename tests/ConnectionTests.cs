/*
 * Checks the connection service against the saber process found through SERIAL_PORTS. A connect
 * probes with "hello?" and reports battery, volumes and firmware version and date. With no saber
 * process, the search ends Disconnected with "No device found." Killing the saber mid-session
 * raises ConnectionLost and then Disconnected, and drops the transport.
 */
using ZalmeVan.MauiConfigurator.Services;

namespace ZalmeVan.MauiConfigurator.Tests;

public class ConnectionTests
{
    [Fact]
    public async Task ConnectFindsTheSaberAndItsBatteryIsReported()
    {
        await using var host = new TestHost();
        BratetoBatteryLevelEventArgs? battery = null;
        // The handler is attached before the connect so no battery report can be missed.
        host.Connection.BatteryLevelReceived += (_, e) => battery = e;

        await host.ConnectAsync();
        Assert.Equal(host.Link, host.Connection.PortName);
        // The probe line names the port it was sent to.
        Assert.Contains($"hello? ({host.Link})", host.Sent);

        host.Connection.RequestBattery();
        TestHost.Until(() => battery is not null);
        // The voltage is compared to two decimal places.
        Assert.Equal(3.87, battery!.Voltage, 2);
        Assert.Equal(67, battery.Percentage);

        // The config reply carries the volumes, and the version string its "v" token and date.
        Assert.Equal(new BratetoVolumeSettings(70, 40, 50), await host.Connection.ReadVolumesAsync());
        Assert.Equal("v1.9", host.Connection.FirmwareVersion);
        Assert.Equal(new DateTime(2018, 1, 31), host.Connection.FirmwareDate);
    }

    [Fact]
    public async Task ConnectWithNoSaberSaysNoDeviceFound()
    {
        await using var host = new TestHost(startSaber: false);

        // The host was built without a saber, so the link path does not exist and the search has
        // nothing to find.
        Assert.False(await host.Connection.ConnectAsync(reverseSearch: false));
        Assert.Equal(BratetoConnectionStatus.Disconnected, host.Connection.Status);
        Assert.Equal("No device found.", host.Connection.StatusMessage);
    }

    [Fact]
    public async Task StoppingTheSaberIsReportedAsLostThenDisconnected()
    {
        await using var host = new TestHost();
        await host.ConnectAsync();
        var statuses = new List<BratetoConnectionStatus>();
        // ConnectionChanged may be raised off the test thread, so the list is locked while it is
        // filled.
        host.Connection.ConnectionChanged += (_, e) => { lock (statuses) statuses.Add(e.Status); };

        host.StopSaber();

        TestHost.Until(() => host.Connection.Status == BratetoConnectionStatus.Disconnected);
        // Lost must come before Disconnected, and no other status change may appear between them.
        Assert.Equal([BratetoConnectionStatus.ConnectionLost, BratetoConnectionStatus.Disconnected], statuses);
        Assert.False(host.Connection.TryGetTransport(out _));
    }
}
