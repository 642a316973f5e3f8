/*
 * Checks the remote control panel's command grid and volume sliders. Each grid button sends one
 * fixed command in grid order, and the lockup button can also send lockupoff. After a connect the
 * three sliders show the saber's volumes. Moving one sends its command. Disconnected, all buttons
 * and sliders are disabled.
 */
using Bunit;
using MudBlazor;
using ZalmeVan.MauiConfigurator.Components.Shell;

namespace ZalmeVan.MauiConfigurator.Tests;

public class RemoteControlPanelTests
{
    [Fact]
    public async Task EveryControlSendsItsCommand()
    {
        await using var host = new TestHost();
        // The panel is rendered before the connect, so it must take the volumes from the later
        // connection.
        var panel = host.Render<RemoteControlPanel>();
        await host.ConnectAsync();
        var sent = new List<string>();
        // Waiting for 70 on the first slider shows the panel has the volumes before any click.
        panel.WaitForAssertion(() => Assert.Equal(70, panel.FindComponents<MudSlider<int>>()[0].Instance.Value));

        // The buttons are found again for each click because a click can re-render the grid.
        foreach (var index in Enumerable.Range(0, panel.FindAll(".brateto-remote-grid button").Count))
        {
            panel.FindAll(".brateto-remote-grid button")[index].Click();
            sent.Add(host.Sent.Last());
        }
        // The grid pass sends only lockupon, so "Lockup off" is found by its text and clicked
        // afterwards.
        panel.FindAll(".brateto-remote-grid button").First(b => b.TextContent.Trim() == "Lockup off").Click();
        sent.Add(host.Sent.Last());

        Assert.Equal(["poweron", "poweroff", "clash", "stab", "swing", "spin", "slash", "blaster", "force", "forceclash",
            "lockupon", "dragon", "mute", "w-track", "w-stoptrack", "usbstart", "usbend", "massstorage",
            "saveconfig", "savefontconfig", "saveprefs", "lockupoff"], sent);
    }

    [Fact]
    public async Task TheSlidersShowTheSabersVolumesAndSendChanges()
    {
        await using var host = new TestHost();
        var panel = host.Render<RemoteControlPanel>();
        await host.ConnectAsync();

        // The three sliders match the 70, 40 and 50 volumes of the connection's config reply.
        panel.WaitForAssertion(() => Assert.Equal([70, 40, 50], panel.FindComponents<MudSlider<int>>().Select(s => s.Instance.Value)));

        var ui = panel.FindComponents<MudSlider<int>>()[1];
        await panel.InvokeAsync(() => ui.Instance.ValueChanged.InvokeAsync(25));
        // The second slider sends its value as "beep=".
        Assert.Equal("beep=25", host.Sent.Last());
    }

    [Fact]
    public async Task DisconnectedTheControlsAreDisabled()
    {
        await using var host = new TestHost(startSaber: false);
        var panel = host.Render<RemoteControlPanel>();

        Assert.All(panel.FindAll(".brateto-remote-grid button"), b => Assert.True(b.HasAttribute("disabled")));
        Assert.All(panel.FindComponents<MudSlider<int>>(), s => Assert.True(s.Instance.Disabled));
    }
}
