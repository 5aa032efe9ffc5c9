/*
 * Starts the dashboard as an ASP.NET Core app that hosts interactive server Blazor components.
 * AddSapGuard registers the services. StartSapGuardAsync then runs after Build and before the
 * request pipeline, so the schema exists and the language is set before the first page renders.
 * Every service is registered as a singleton, so all circuits share the same database service,
 * repositories, engines and localization state.
 */
using SAPGuard.Core.Interfaces;
using SAPGuard.Dashboard.Components;
using SAPGuard.Engine.Analysis;
using SAPGuard.Engine.Classification;
using SAPGuard.Engine.Optimization;
using SAPGuard.Engine.Risk;
using SAPGuard.Engine.Scenario;
using SAPGuard.Engine.Simulation;
using SAPGuard.Infrastructure.Repositories;
using SAPGuard.Infrastructure.Services;
using SAPGuard.License;
using SAPGuard.Reports.Excel;
using SAPGuard.Reports.Localization;
using SAPGuard.Reports.Pdf;
using SAPGuard.Stubs.FileDialogs;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets(); // blazor.web.js from the build output, in every environment
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddSapGuard(builder.Configuration);

var app = builder.Build();
// This must come after Build, because it resolves services from the built provider, and before
// Run, so no request meets an uninitialized database.
await app.Services.StartSapGuardAsync();

app.UseAntiforgery();
app.MapStaticAssets();
// App is the root component; AddInteractiveServerRenderMode enables the server mode that App
// requests for Routes.
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();

/// <summary>The program's classes, one of each for the one local user, and what they need at start.</summary>
public static class SapGuardProgram
{
    public static IServiceCollection AddSapGuard(this IServiceCollection services, IConfiguration configuration)
    {
        // The null-forgiving indexers below mean a missing key reaches the constructors as null,
        // with no check here.
        var settings = configuration.GetSection("SAPGuard");
        // A factory is used because the constructor takes strings from configuration, which the
        // container cannot supply; the instance is created on first resolve.
        services.AddSingleton(_ => new DatabaseService(settings["DatabasePath"]!, settings["DatabaseKey"]!));
        services.AddSingleton<IUserRepository, UserRepository>();
        services.AddSingleton<IRoleRepository, RoleRepository>();
        services.AddSingleton<ITCodeRepository, TCodeRepository>();
        services.AddSingleton<IRecommendationRepository, RecommendationRepository>();
        services.AddSingleton<IEngineRepository, EngineRepository>();
        services.AddSingleton<IDigitalAccessRepository, DigitalAccessRepository>();
        services.AddSingleton<ISettingsRepository, SettingsRepository>();
        services.AddSingleton<IClassificationEngine, ClassificationEngine>();
        services.AddSingleton<IOptimizationEngine, OptimizationEngine>();
        services.AddSingleton<IRiskEngine, RiskEngine>();
        services.AddSingleton<IAuditSimulator, AuditSimulator>();
        services.AddSingleton<IScenarioBuilder, ScenarioBuilder>();
        services.AddSingleton<IDigitalAccessAnalyzer, DigitalAccessAnalyzer>();
        services.AddSingleton<ILocalizationService, LocalizationService>();
        services.AddSingleton<IPdfReportGenerator, PdfReportGenerator>();
        services.AddSingleton<IExcelReportGenerator, ExcelReportGenerator>();
        services.AddSingleton<ISapGuardLocalService, SapGuardLocalService>();
        // The product's public key is not in these sources, so every licence key is refused.
        services.AddSingleton<ILicenseService>(_ => new LicenseService(string.Empty));
        services.AddSingleton<IFileDialogService>(_ => new FolderFileDialogService(settings["FileDialogFolder"]!));
        return services;
    }

    /// <summary>Creates the database schema and applies the saved language.</summary>
    public static async Task StartSapGuardAsync(this IServiceProvider services)
    {
        // The schema is created first, because the settings read on the next line needs it.
        await services.GetRequiredService<DatabaseService>().InitializeAsync();
        var saved = await services.GetRequiredService<ISettingsRepository>().GetAsync();
        // The saved language goes into the shared localization singleton, so every later render
        // starts in that language.
        services.GetRequiredService<ILocalizationService>().SetLanguage(saved.Language);
    }
}
