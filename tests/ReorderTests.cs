/*
 * Tests reordering of sound fonts. The profile service's reorder renames the font folders on the
 * card through the saber. A later read lists the fonts in the new order, with a folder such as
 * "1-Relic". With no connection the reorder returns false and the card's folders stay as they
 * were. The reorder dialog's arrows and pointer drag reorder its rows, and the top and bottom
 * arrows are disabled.
 */
using Bunit;
using MudBlazor;
using ZalmeVan.MauiConfigurator.Components.Shared;
using ZalmeVan.MauiConfigurator.Services;

namespace ZalmeVan.MauiConfigurator.Tests;

public class ReorderTests
{
    [Fact]
    public async Task ReorderingTheFontsMakesANewReadListThemInThatOrder()
    {
        await using var host = new TestHost();
        await host.ReadAsync();
        var profiles = host.Get<BratetoProfileStateService>();
        var reports = new List<string>();

        // The progress object collects the text the reorder reports; only the true result is
        // checked.
        Assert.True(await profiles.ReorderSoundFontsAsync(["Relic", "Obsidian", "Ember", "Kyber Blue"], new Progress<string>(reports.Add)));

        // A fresh read is needed to see the order the card now has.
        await host.ReadAsync();
        Assert.Equal(["Relic", "Obsidian", "Ember", "Kyber Blue"], profiles.SoundFonts.Select(f => f.Name));
        Assert.True(Directory.Exists(Path.Combine(host.Card, "1-Relic")));
    }

    [Fact]
    public async Task WithNoSaberConnectedReorderFailsAndLeavesTheCard()
    {
        await using var host = new TestHost();
        await host.ReadAsync();
        await host.Connection.DisconnectAsync();
        // Directories are sorted so the later comparison does not depend on listing order.
        var before = Directory.GetDirectories(host.Card).Order().ToList();

        Assert.False(await host.Get<BratetoProfileStateService>().ReorderSoundFontsAsync(["Relic", "Obsidian", "Ember", "Kyber Blue"], new Progress<string>()));

        Assert.Equal(before, Directory.GetDirectories(host.Card).Order());
    }

    [Fact]
    public async Task TheDialogsArrowsAndDropKeepTheOrderTheUserSees()
    {
        await using var host = new TestHost();
        await host.ReadAsync();
        var dialogs = host.Render<MudDialogProvider>();
        var parameters = new DialogParameters<SoundFontReorderDialog>
        {
            { x => x.SoundFonts, host.Get<BratetoProfileStateService>().SoundFonts.Reverse().ToList() },
        };
        await dialogs.InvokeAsync(() => host.Get<IDialogService>().ShowAsync<SoundFontReorderDialog>("Re-order", parameters));
        // The third child of each row holds the font name.
        List<string> Names() => dialogs.FindAll(".soundfont-item").Select(r => r.Children[2].TextContent).ToList();

        dialogs.WaitForAssertion(() => Assert.Equal(["Obsidian", "Kyber Blue", "Relic", "Ember"], Names()));
        // The first row cannot move up and the last cannot move down.
        Assert.True(dialogs.FindAll("button[title='Move up']")[0].HasAttribute("disabled"));
        Assert.True(dialogs.FindAll("button[title='Move down']")[3].HasAttribute("disabled"));

        dialogs.FindAll("button[title='Move down']")[0].Click();
        Assert.Equal(["Kyber Blue", "Obsidian", "Relic", "Ember"], Names());

        // Pressing the handle of row 0 and releasing over row 2 moves Obsidian down to the third
        // position.
        dialogs.FindAll(".drag-handle")[0].PointerDown();
        dialogs.FindAll(".soundfont-item")[2].PointerUp();
        Assert.Equal(["Obsidian", "Relic", "Kyber Blue", "Ember"], Names());
        Assert.Contains("bratetoDrag.endDrag", host.JSInterop.Invocations.Select(i => i.Identifier));
    }
}
