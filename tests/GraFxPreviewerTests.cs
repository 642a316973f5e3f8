/*
 * Tests the GraFx previewer for the selected blade profile. A blade linked to a GraFx folder loads
 * that folder's bitmap through the grafxPreviewer.loadBitmap JS call. The call passes rows of hex
 * colours, the width and the delay of the matching stage. A bitmap chip picks another bitmap, and
 * its stage delay comes from the folder's grafx.ini. An unlinked blade shows a warning with the
 * number of folders found.
 */
using Bunit;
using ZalmeVan.MauiConfigurator.Components.Editors;
using ZalmeVan.MauiConfigurator.Services;

namespace ZalmeVan.MauiConfigurator.Tests;

public class GraFxPreviewerTests
{
    [Fact]
    public async Task ALinkedBladeLoadsTheFoldersFirstBitmapWithItsStageDelay()
    {
        await using var host = new TestHost();
        await host.ReadAsync();
        var blade = host.Get<BratetoProfileStateService>().BladeProfiles[0];
        host.Get<BratetoConfigEditorStateService>().SelectBladeProfile(blade);

        // Single fails unless blade 0 has exactly one linked folder.
        var link = Assert.Single(host.Get<BratetoGraFxStateService>().GetLinkedGraFxConfigs(blade));
        Assert.Equal("1-Fire", link.Config.Name);

        var previewer = host.Render<GraFxPreviewer>();
        previewer.WaitForAssertion(() => host.JSInterop.VerifyInvoke("grafxPreviewer.loadBitmap"));
        var load = host.JSInterop.VerifyInvoke("grafxPreviewer.loadBitmap");
        // Argument 0 holds one string array per pixel row, so its length is the bitmap height and
        // each row's length is its width.
        var rows = (string[][])load.Arguments[0]!;
        var bitmap = link.Config.BitmapImages[0];
        Assert.Equal(bitmap.BitmapImage!.Height, rows.Length);
        Assert.Equal(bitmap.BitmapImage.Width, load.Arguments[1]);
        Assert.Equal(bitmap.BitmapImage.Width, rows[0].Length);
        // Each pixel is a lower-case "#rrggbb" string.
        Assert.Matches("^#[0-9a-f]{6}$", rows[0][0]);
        // The first bitmap is shown with the "normal" stage's delay.
        Assert.Equal(link.Config.Stages.Single(s => s.Name == "normal").Delay, load.Arguments[2]);
        Assert.Contains("Main blade", previewer.Markup);
    }

    [Fact]
    public async Task APostoffBitmapPlaysWithItsStagesDelay()
    {
        await using var host = new TestHost();
        var fire = Path.Combine(host.Card, "grafx", "1-Fire");
        // The bitmap and its stage are added on the card before the read, so the read picks up
        // both.
        File.Copy(Path.Combine(fire, "poweroff.bmp"), Path.Combine(fire, "postoff.bmp"));
        File.AppendAllText(Path.Combine(fire, "grafx.ini"), "\n[postoff]\ndelay=35\n");
        await host.ReadAsync();
        host.Get<BratetoConfigEditorStateService>().SelectBladeProfile(host.Get<BratetoProfileStateService>().BladeProfiles[0]);
        var previewer = host.Render<GraFxPreviewer>();

        previewer.FindAll(".brateto-grafx-bitmap-chips .mud-chip").First(c => c.TextContent.Contains("postoff")).Click();

        // The last load call must carry 35, the delay from the appended [postoff] section.
        previewer.WaitForAssertion(() => Assert.Equal(35, host.JSInterop.Invocations["grafxPreviewer.loadBitmap"].Last().Arguments[2]));
        Assert.DoesNotContain("Stage configuration not found", previewer.Markup);
    }

    [Fact]
    public async Task ABladeWithoutALinkShowsTheWarningWithTheFolderCount()
    {
        await using var host = new TestHost();
        await host.ReadAsync();
        // Blade profile 2 has no GraFx link on the sample card.
        host.Get<BratetoConfigEditorStateService>().SelectBladeProfile(host.Get<BratetoProfileStateService>().BladeProfiles[2]);

        var previewer = host.Render<GraFxPreviewer>();

        Assert.Contains("No GraFx folder linked to this blade profile.", previewer.Markup);
        // The warning counts every GraFx folder read, here 3.
        Assert.Contains("3 GraFx folder(s) available", previewer.Markup);
    }
}
