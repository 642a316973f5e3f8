/*
 * Covers the full card read and the selections made from its lists. A read reports rising progress
 * up to 1. It fills fonts, the blades with their fonts and crystal settings, colour profiles, the
 * main config and the track count, and marks the saber's current font and blade active. Clicking a
 * font or blade card sends its selection. A read with no saber returns a failure status and leaves
 * the lists empty.
 */
using Bunit;
using ZalmeVan.FocusNet;
using ZalmeVan.MauiConfigurator.Components.Shell;
using ZalmeVan.MauiConfigurator.Services;

namespace ZalmeVan.MauiConfigurator.Tests;

public class ReadTests
{
    [Fact]
    public async Task ReadFillsTheListsFromTheCardWithTheCurrentFontActive()
    {
        await using var host = new TestHost();
        var progress = new List<double>();
        host.Get<BratetoDataReadService>().ProgressChanged += (_, e) => progress.Add(e.Progress);
        await host.ReadAsync();

        var profiles = host.Get<BratetoProfileStateService>();
        // Progress must never go backwards; the ordered copy equals the list only if the values
        // are non-decreasing.
        Assert.Equal(progress.Order(), progress);
        // 0.6 + 0.4/3 = 0.7333…, a report one third of the way through the span above 0.6, matched
        // within 1e-9.
        Assert.Contains(progress, p => Math.Abs(p - (0.6 + 0.4 / 3)) < 1e-9);
        Assert.Equal(1, progress.Last(), 3);
        Assert.Equal(["Obsidian", "Kyber Blue", "Relic", "Ember"], profiles.SoundFonts.Select(f => f.Name));
        // Blade 1 lists its own fonts by name, a subset of the four read above.
        Assert.Equal(["Kyber Blue", "Relic"], profiles.BladeProfiles[1].Fonts.Select(f => f.Name));
        Assert.Equal("2", profiles.BladeProfiles[1].CrystalConfig.Get("style_grafx1"));
        Assert.Equal(["Jedi Blue", "Sith Red", "Ember Gold"], profiles.ColorProfiles.Select(c => c.Name));
        Assert.Equal("70", host.Get<BratetoConfigEditorStateService>().MainConfig.Get("vol"));
        Assert.Equal(3, profiles.ISaberTrackCount);

        var active = host.Get<BratetoActiveSelectionService>();
        Assert.Equal("Obsidian", active.SelectedSoundFont.Name);
        Assert.Equal("Stunt Blade", active.SelectedBladeProfile.Name);
    }

    [Fact]
    public async Task ChoosingAFontSendsItsSelectionAndFlagsItAlone()
    {
        await using var host = new TestHost();
        await host.ReadAsync();
        var panel = host.Render<LeftTabsPanel>();

        panel.FindAll(".brateto-listcard--sound")[1].Click();

        Assert.Equal("selectfont=1", host.Sent.Last());
        var fonts = host.Get<BratetoProfileStateService>().SoundFonts;
        // Selecting a font clears the flag on every other font, so exactly one is flagged.
        Assert.Equal(["Kyber Blue"], fonts.Where(f => f.Selected).Select(f => f.Name));
        Assert.Equal("Kyber Blue", host.Get<BratetoConfigEditorStateService>().SelectedSoundFont.Name);
        // The active highlight updates after a render, so the check waits for it.
        panel.WaitForAssertion(() => Assert.Contains("Kyber Blue", panel.Find(".brateto-listcard--active").TextContent));
    }

    [Fact]
    public async Task ChoosingABladeSelectsTheNumberItsCardShows()
    {
        await using var host = new TestHost();
        await host.ReadAsync();
        // A profile whose visible number the library left unset shows Index + 1.
        host.Get<BratetoProfileStateService>().BladeProfiles[1].VisibleIndex = 0;
        var card = host.LeftPanel("Blade profiles").FindAll(".brateto-listcard--blade")[1];

        // Index 1 with VisibleIndex 0 shows 1 + 1 = 2.
        Assert.Equal("2", card.QuerySelector(".brateto-listcard__index")!.TextContent);
        card.Click();
        // The command uses the shown number, 2.
        Assert.Equal("selectprofile=2", host.Sent.Last());
    }

    [Fact]
    public async Task ReadWithoutASaberFails()
    {
        await using var host = new TestHost(startSaber: false);

        // A null firmware version is passed, since there is no connection to supply one.
        var status = await host.Get<BratetoDataReadService>().ReadAsync(null);

        Assert.NotEqual(FocusApi.ReadSaberStatus.SF_SUCCESS, status);
        Assert.Empty(host.Get<BratetoProfileStateService>().SoundFonts);
    }
}
