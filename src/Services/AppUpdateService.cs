namespace ZalmeVan.MauiConfigurator.Services;

/// <summary>Registered by MauiProgram; nothing calls a member of it yet.</summary>
public sealed class AppUpdateService
{
}
