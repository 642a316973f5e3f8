/*
 * Drives the blade style library editor against a running saber process. The first test applies
 * the second saved style to the third blade profile. It expects that style's five settings to be
 * sent as commands in their listed order and written into the profile's crystal config. The second
 * test checks that, with no blade chosen, every apply button is disabled and a prompt is shown.
 */
using Bunit;
using ZalmeVan.MauiConfigurator.Components.Editors;
using ZalmeVan.MauiConfigurator.Services;

namespace ZalmeVan.MauiConfigurator.Tests;

public class BladeStyleLibraryTests
{
    [Fact]
    public async Task ApplyCopiesAProfilesStyleOntoTheChosenBlade()
    {
        await using var host = new TestHost();
        await host.ReadAsync();
        var library = host.Get<BladeStyleLibraryService>();
        // Each setting is compared as "name=value", so this list doubles as the expected command
        // lines below.
        Assert.Equal(["style_on=2", "style_off=1", "style_blade=1", "style_grafx1=2", "style_grafx2=3"],
            library.Styles[1].Settings.Select(s => $"{s.Name}={s.Value}"));

        var target = host.Get<BratetoProfileStateService>().BladeProfiles[2];
        host.Get<BratetoConfigEditorStateService>().SelectBladeProfile(target);
        var view = host.Render<BladeStyleLibrary>();
        // Card index 1 is library.Styles[1], whose settings were checked above.
        view.FindAll(".brateto-style-card")[1].QuerySelector("button")!.Click();

        // TakeLast(5) checks that the apply sent exactly these lines last, in the style's own
        // order.
        Assert.Equal(["style_on=2", "style_off=1", "style_blade=1", "style_grafx1=2", "style_grafx2=3"], host.Sent.TakeLast(5));
        Assert.Equal("3", target.CrystalConfig.Get("style_grafx2"));
        // Only the style settings are copied; the target profile keeps its name.
        Assert.Equal("Plain Hilt", target.Name);
    }

    [Fact]
    public async Task WithNoBladeChosenApplyIsDisabled()
    {
        await using var host = new TestHost();
        await host.ReadAsync();

        var view = host.Render<BladeStyleLibrary>();

        Assert.All(view.FindAll(".brateto-style-card button"), b => Assert.True(b.HasAttribute("disabled")));
        Assert.Contains("Choose a blade profile", view.Markup);
    }
}
