/*
 * Builds a bUnit context with the app's services as MauiProgram registers them and a temporary
 * work directory per host. Unless startSaber is false, it starts the saber python script on that
 * directory's link and card paths. SERIAL_PORTS points at the link so connects find it. Tests call
 * ConnectAsync or ReadAsync, then read Sent, the transmit lines of the serial log. Disposal
 * disposes the connection, kills the script and deletes the work directory. Tests run one at a
 * time because the host and tests set process-wide environment variables.
 */
using System.Diagnostics;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using ZalmeVan.MauiConfigurator;
using ZalmeVan.MauiConfigurator.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalmeVan.MauiConfigurator.Tests;

/// <summary>
/// A bUnit context with the services as MauiProgram registers them, and the saber stand-in on a
/// fresh copy of the sample card, reached through SERIAL_PORTS.
/// </summary>
public sealed class TestHost : BunitContext
{
    /// <summary>
    /// The solution file marks the root, and the python scripts are started there because their
    /// paths are relative to it.
    /// </summary>
    public static readonly string Root = FindRoot();
    private Process? _saber;

    public TestHost(bool startSaber = true)
    {
        // A separate temp directory per host keeps one test's card and link from another's.
        Work = Directory.CreateTempSubdirectory("brateto-test-").FullName;
        // SERIAL_PORTS is process-wide and is replaced by each new host.
        Environment.SetEnvironmentVariable("SERIAL_PORTS", Link);
        // Loose mode lets components make JS calls that were never set up, such as
        // grafxPreviewer.loadBitmap, and tests can still verify them afterwards.
        JSInterop.Mode = JSRuntimeMode.Loose;
        MauiProgram.RegisterServices(Services);
        // MudBlazor selects, pickers and dialogs need a popover provider in the render tree.
        Render<MudPopoverProvider>();
        if (startSaber)
            StartSaber();
    }

    public string Work { get; }
    public string Link => Path.Combine(Work, "saber");
    public string Card => Path.Combine(Work, "card");
    public SerialLogService Log => Get<SerialLogService>();

    /// <summary>
    /// GetRequiredService throws if T was never registered.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public BratetoConnectionService Connection => Get<BratetoConnectionService>();

    /// <summary>The lines sent to the saber, as the serial log shows them.</summary>
    public List<string> Sent => Log.GetRecentEntries(5000)
        .Where(e => e.Direction == SerialDirection.Transmit).Select(e => e.Message).ToList();

    public void StartSaber()
    {
        _saber = Process.Start(new ProcessStartInfo("python3",
            ["stubs/saber/saber.py", "--link", Link, "--card", Card])
        {
            WorkingDirectory = Root,
            RedirectStandardOutput = true,
        })!;
        // Output is redirected, so it is read and discarded; otherwise a full pipe could stall the
        // script.
        _saber.OutputDataReceived += (_, _) => { };
        _saber.BeginOutputReadLine();
        // Connects and reads wait until the script has created its link.
        Until(() => File.Exists(Link));
    }

    public void StopSaber()
    {
        // Null-safe, so a test's own StopSaber followed by disposal stops the process only once.
        _saber?.Kill();
        _saber?.WaitForExit();
        _saber = null;
        // Deleting the link leaves no port for a later search to find.
        if (File.Exists(Link))
            File.Delete(Link);
    }

    public async Task ConnectAsync()
    {
        Assert.True(await Connection.ConnectAsync(reverseSearch: false));
        // Waits until the status reads Connected, up to the default 5000 ms.
        Until(() => Connection.Status == BratetoConnectionStatus.Connected);
    }

    public async Task ReadAsync()
    {
        // MainLayout starts these before any read, so they see what it finds.
        Get<BratetoProfileStateService>();
        Get<BratetoGraFxStateService>();
        Get<BratetoConfigEditorStateService>();
        await ConnectAsync();
        // The firmware version from the connect is handed to the read.
        var status = await Get<BratetoDataReadService>().ReadAsync(Connection.FirmwareVersion);
        Assert.Equal(ZalmeVan.FocusNet.FocusApi.ReadSaberStatus.SF_SUCCESS, status);
    }

    /// <summary>Renders the left panel on the given tab, as a click on the tab shows it.</summary>
    public IRenderedComponent<Components.Shell.LeftTabsPanel> LeftPanel(string tab)
    {
        var panel = Render<Components.Shell.LeftTabsPanel>();
        // The click shows the requested tab's content, such as "Color profiles".
        panel.FindAll(".mud-tab").First(t => t.TextContent.Contains(tab)).Click();
        return panel;
    }

    /// <summary>
    /// Blocks the thread and polls every 20 ms, so the default 5000 ms allows about 250 checks
    /// before the assertion fails.
    /// </summary>
    public static void Until(Func<bool> condition, int timeoutMs = 5000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.ElapsedMilliseconds < timeoutMs, "Timed out waiting for a condition.");
            Thread.Sleep(20);
        }
    }

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        // Walks up one directory at a time from the test binaries.
        while (!File.Exists(Path.Combine(dir, "ZalmeVan.MauiConfigurator.slnx")))
            dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    protected override ValueTask DisposeAsyncCore()
    {
        // The connection is disposed before the saber is killed, and the work directory is deleted
        // last. Any delete error is ignored.
        Connection.Dispose();
        StopSaber();
        try { Directory.Delete(Work, true); } catch { }
        return base.DisposeAsyncCore();
    }
}
