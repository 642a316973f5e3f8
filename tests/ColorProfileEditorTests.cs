/*
 * Exercises the colour profile editor through the left panel. A shared helper reads the card,
 * picks the first colour profile and renders the editor. A colour picked in 8-bit channels is sent
 * in the board's scale and kept in the profile state. A save is written to colors.ini and survives
 * a fresh read. A mix checkbox sends the whole four-digit mix string. A rename dialog either sends
 * cname or, when cancelled, leaves the name unchanged.
 */
using Bunit;
using MudBlazor;
using MudBlazor.Utilities;
using ZalmeVan.MauiConfigurator.Components.Editors;
using ZalmeVan.MauiConfigurator.Components.Shell;
using ZalmeVan.MauiConfigurator.Services;

namespace ZalmeVan.MauiConfigurator.Tests;

public class ColorProfileEditorTests
{
    /// <summary>
    /// Clicking card 0 must send selectcolor=1, so the saber's colour selection is one-based while
    /// the list is zero-based.
    /// </summary>
    private static async Task<IRenderedComponent<ColorProfileEditor>> OpenFirstColorProfileAsync(TestHost host)
    {
        await host.ReadAsync();
        var panel = host.LeftPanel("Color profiles");
        panel.FindAll(".brateto-listcard--color")[0].Click();
        Assert.Equal("selectcolor=1", host.Sent.Last());
        return host.Render<ColorProfileEditor>();
    }

    [Fact]
    public async Task AColourChangeIsSentInTheBoardScaleAndSavedToTheCard()
    {
        await using var host = new TestHost();
        var editor = await OpenFirstColorProfileAsync(host);

        editor.FindAll(".brateto-color-card")[0].Click();
        var picker = editor.FindComponent<MudColorPicker>();
        // The picker's ValueChanged is invoked directly rather than through the picker UI.
        await editor.InvokeAsync(() => picker.Instance.ValueChanged.InvokeAsync(new MudColor(255, 0, 0, 255)));

        // A full 8-bit red of 255 is sent as 1023, and the alpha of 255 likewise as 1023.
        Assert.Equal("color=1023,0,0,1023", host.Sent.Last());
        Assert.Equal(1023, host.Get<BratetoProfileStateService>().ColorProfiles[0].Color.R);

        editor.FindAll("button").First(b => b.TextContent.Contains("Save changes")).Click();
        Assert.Equal("saveconfig", host.Sent.Last());
        // The save is only asked for by "saveconfig". The card file is polled until the saber
        // process has written the new colour.
        TestHost.Until(() => File.ReadAllText(Path.Combine(host.Card, "colors.ini")).Contains("color=1023,0,0,1023"));
        // A second read reloads the state from the card, proving the 1023 came from the file and
        // not from the earlier in-memory edit.
        await host.ReadAsync();
        Assert.Equal(1023, host.Get<BratetoProfileStateService>().ColorProfiles[0].Color.R);
    }

    [Fact]
    public async Task AMixCheckBoxSendsTheWholeMixString()
    {
        await using var host = new TestHost();
        var editor = await OpenFirstColorProfileAsync(host);

        // Group 1 is tridentm. Ticking its third box sets the third digit of the four-character
        // mix, giving "0010".
        editor.FindAll(".brateto-color-mix-group")[1].QuerySelectorAll("input")[2].Change(true);

        Assert.Equal("tridentm=0010", host.Sent.Last());
        Assert.Equal("0010", host.Get<BratetoProfileStateService>().ColorProfiles[0].Tridentm);
    }

    [Fact]
    public async Task RenameThroughTheDialogSendsTheNameOrKeepsItOnCancel()
    {
        await using var host = new TestHost();
        var dialogs = host.Render<MudDialogProvider>();
        var editor = await OpenFirstColorProfileAsync(host);

        editor.Find("button[title='Rename profile']").Click();
        dialogs.WaitForElement(".mud-dialog");
        dialogs.FindAll("button").First(b => b.TextContent == "Cancel").Click();
        // Waiting for the dialog to close before checking the name keeps the cancel path from
        // racing the assertion.
        dialogs.WaitForAssertion(() => Assert.Empty(dialogs.FindAll(".mud-dialog")));
        Assert.Equal("Jedi Blue", host.Get<BratetoProfileStateService>().ColorProfiles[0].Name);

        editor.Find("button[title='Rename profile']").Click();
        dialogs.WaitForElement(".mud-dialog input").Input("Temple Guard");
        // Enter in the field submits the dialog without its OK button.
        dialogs.Find(".mud-dialog input").KeyUp(key: "Enter");

        editor.WaitForAssertion(() => Assert.Equal("cname=Temple Guard", host.Sent.Last()));
        Assert.Equal("Temple Guard", host.Get<BratetoProfileStateService>().ColorProfiles[0].Name);
    }
}
