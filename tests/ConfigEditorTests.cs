/*
 * Tests the generic config editor that shows one labelled text field per setting of the selected
 * blade profile, sound font or main config. A field change is sent at once as "name=value" and
 * stored in the profile's crystal config. Saving a sound font sends "savefontconfig" and lands in
 * that font's font.ini on the card. Saving while disconnected sends nothing and shows a snackbar
 * warning.
 */
using Bunit;
using MudBlazor;
using ZalmeVan.MauiConfigurator.Components.Editors;
using ZalmeVan.MauiConfigurator.Components.Shell;
using ZalmeVan.MauiConfigurator.Services;

namespace ZalmeVan.MauiConfigurator.Tests;

public class ConfigEditorTests
{
    /// <summary>
    /// The field is found by its label, which is the setting name. Single throws if no field, or
    /// more than one, carries that label.
    /// </summary>
    private static void ChangeField(IRenderedComponent<ConfigEditor> editor, string name, string value)
    {
        var field = editor.FindComponents<MudTextField<string>>().Single(f => f.Instance.Label == name);
        field.Find("input").Change(value);
    }

    [Fact]
    public async Task ABladePropertyChangeIsSentAndKept()
    {
        await using var host = new TestHost();
        await host.ReadAsync();
        host.LeftPanel("Blade profiles").FindAll(".brateto-listcard--blade")[0].Click();
        var editor = host.Render<ConfigEditor>();

        ChangeField(editor, "brightness", "55");

        Assert.Equal("brightness=55", host.Sent.Last());
        Assert.Equal("55", host.Get<BratetoProfileStateService>().BladeProfiles[0].CrystalConfig.Get("brightness"));
    }

    [Fact]
    public async Task SavingASoundFontWritesItsConfigToTheCard()
    {
        await using var host = new TestHost();
        await host.ReadAsync();
        // Card index 2 is the third font, whose folder on the card is "3-Relic".
        host.Render<LeftTabsPanel>().FindAll(".brateto-listcard--sound")[2].Click();
        var editor = host.Render<ConfigEditor>();

        ChangeField(editor, "hum_gain", "99");
        editor.FindAll("button").First(b => b.TextContent.Contains("Save changes")).Click();

        Assert.Equal("savefontconfig", host.Sent.Last());
        TestHost.Until(() => File.ReadAllText(Path.Combine(host.Card, "3-Relic", "font.ini")).Contains("hum_gain=99"));
        // Re-reading confirms the saved value comes back from the card.
        await host.ReadAsync();
        Assert.Equal("99", host.Get<BratetoProfileStateService>().SoundFonts[2].CrystalConfig.Get("hum_gain"));
    }

    [Fact]
    public async Task SavingWithoutAConnectionWarnsAndSendsNothing()
    {
        await using var host = new TestHost();
        await host.ReadAsync();
        host.Get<BratetoConfigEditorStateService>().SelectMainConfig();
        // The disconnect comes after the read, so the editor still has a config to save.
        await host.Connection.DisconnectAsync();
        var snackbar = host.Render<MudSnackbarProvider>();
        var editor = host.Render<ConfigEditor>();
        // The count before the click lets the test prove the click added no transmit line.
        var sent = host.Sent.Count;

        editor.FindAll("button").First(b => b.TextContent.Contains("Save changes")).Click();

        Assert.Equal(sent, host.Sent.Count);
        snackbar.WaitForAssertion(() => Assert.Contains("Connect to a BRATETO device first.", snackbar.Markup));
    }
}
