/*
 * Checks the music player panel. Only fonts that have tracks are offered, with font 0 chosen
 * first. "Play local track" sends "w-ltrack", plus "=n" once a track is chosen. Rapid volume
 * slider changes are collapsed into one "vol=" command carrying the last value. Without a
 * connection every button but the close button is disabled.
 */
using Bunit;
using MudBlazor;
using ZalmeVan.MauiConfigurator.Components.Editors;

namespace ZalmeVan.MauiConfigurator.Tests;

public class MusicPlayerTests
{
    [Fact]
    public async Task OnlyFontsWithTracksAreOfferedAndLocalTracksPlay()
    {
        await using var host = new TestHost();
        await host.ReadAsync();
        var player = host.Render<MusicPlayer>();

        var fontSelect = player.FindComponents<MudSelect<int>>()[0];
        Assert.Equal(0, fontSelect.Instance.Value);
        // Font 0 and font 1 are offered; the other fonts read from the card have no tracks.
        Assert.Equal([0, 1], fontSelect.FindComponents<MudSelectItem<int>>().Select(i => i.Instance.Value));

        var play = player.FindAll("button").First(b => b.TextContent.Contains("Play local track"));
        play.Click();
        // With no track chosen the command carries no number.
        Assert.Equal("w-ltrack", host.Sent.Last());

        // The second select picks the track, here 2.
        await player.InvokeAsync(() => player.FindComponents<MudSelect<int>>()[1].Instance.ValueChanged.InvokeAsync(2));
        player.FindAll("button").First(b => b.TextContent.Contains("Play local track")).Click();
        Assert.Equal("w-ltrack=2", host.Sent.Last());
    }

    [Fact]
    public async Task ABurstOfVolumeChangesSendsOneCommandWithTheLastValue()
    {
        await using var host = new TestHost();
        await host.ReadAsync();
        var player = host.Render<MusicPlayer>();
        var slider = player.FindComponent<MudSlider<int>>();

        foreach (var value in new[] { 52, 55, 58, 60 })
            await player.InvokeAsync(() => slider.Instance.ValueChanged.InvokeAsync(value));

        // Waits for the first vol= line, then waits 150 ms more so that any later vol= line would
        // have been logged.
        TestHost.Until(() => host.Sent.Any(s => s.StartsWith("vol=")));
        await Task.Delay(150);
        Assert.Equal(["vol=60"], host.Sent.Where(s => s.StartsWith("vol=")));
    }

    [Fact]
    public async Task WithoutAConnectionTheControlsAreDisabled()
    {
        await using var host = new TestHost(startSaber: false);
        var player = host.Render<MusicPlayer>();

        // The close button stays enabled so the panel can still be dismissed.
        Assert.All(player.FindAll("button"), b => Assert.True(b.HasAttribute("disabled") || b.GetAttribute("title") == "Close panel"));
        Assert.Contains("Connect to a BRATETO device", player.Markup);
    }
}
