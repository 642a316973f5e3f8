// Stand-in for the MAUI BlazorWebView host: serves the app's Routes as Blazor Server (interactive,
// no prerender, like a web view) on http://127.0.0.1:5080, with the services MauiProgram registers.
using Host;
using ZalmeVan.MauiConfigurator;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();
MauiProgram.RegisterServices(builder.Services);
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();
app.MapStaticAssets();
app.UseAntiforgery();
app.MapRazorComponents<HostPage>()
    .AddAdditionalAssemblies(typeof(MauiProgram).Assembly)
    .AddInteractiveServerRenderMode();
app.Run(Environment.GetEnvironmentVariable("BRATETO_UI_URL") ?? "http://127.0.0.1:5080");
