/*
 * Checks the app shell and the serial log panel. MainLayout with Home as its body shows the left,
 * center, bottom and right regions once each. The left region's dock button hides it, and the app
 * bar's "Left panel" button brings it back. The log panel shows transmit and receive lines. Its
 * checkboxes filter them and control what is recorded, and "Clear log" empties the log service.
 */
using Bunit;
using ZalmeVan.MauiConfigurator.Components.Layout;
using ZalmeVan.MauiConfigurator.Components.Pages;
using ZalmeVan.MauiConfigurator.Services;

namespace ZalmeVan.MauiConfigurator.Tests;

public class ShellTests
{
    [Fact]
    public async Task ShellShowsItsRegionsAndTheAppBarBringsAHiddenPanelBack()
    {
        await using var host = new TestHost(startSaber: false);
        var layout = host.Render<MainLayout>(p => p.Add(l => l.Body, b => { b.OpenComponent<Home>(0); b.CloseComponent(); }));

        foreach (var region in new[] { ".brateto-shell-left", ".brateto-shell-center", ".brateto-shell-bottom", ".brateto-shell-right" })
            Assert.Single(layout.FindAll(region));

        layout.Find(".brateto-shell-left .brateto-dock-btn").Click();
        // Hiding removes the left region from the markup, not only from view.
        layout.WaitForAssertion(() => Assert.Empty(layout.FindAll(".brateto-shell-left")));

        layout.Find("button[title='Left panel']").Click();
        layout.WaitForAssertion(() => Assert.Single(layout.FindAll(".brateto-shell-left")));
    }

    [Fact]
    public async Task SerialLogPanelFiltersAndClears()
    {
        await using var host = new TestHost(startSaber: false);
        var log = host.Log;
        var panel = host.Render<Components.Shell.SerialLogPanel>();

        log.AddTransmit("battery?");
        log.AddReceive("battery=3.87");
        panel.WaitForAssertion(() => Assert.Equal(2, panel.FindAll(".brateto-log-line").Count));

        // Ticking the second checkbox leaves only the transmit line shown.
        panel.FindAll("input[type=checkbox]")[1].Change(true);
        panel.WaitForAssertion(() => Assert.Single(panel.FindAll(".brateto-log-dir-tx")));
        Assert.Empty(panel.FindAll(".brateto-log-dir-rx"));

        // After the first checkbox is cleared, the clash transmit is not recorded, while the info
        // line still is.
        panel.FindAll("input[type=checkbox]")[0].Change(false);
        log.AddTransmit("clash");
        log.AddInfo("info lines are kept");
        // Only the earlier "battery?" transmit remains in the log.
        Assert.Single(log.GetRecentEntries(10), e => e.Direction == SerialDirection.Transmit);

        panel.FindAll("button").First(b => b.TextContent.Contains("Clear log")).Click();
        // Clearing empties the service's entries, not just the panel.
        Assert.Empty(log.GetRecentEntries(10));
    }
}
