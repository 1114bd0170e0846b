using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Titan.Core;

namespace Titan.Hosting;

/// <summary>
/// Joins the cross-platform services PlatoonApp and its components inject. The caller adds the
/// platform ones: IAppDiagnostics with IDiagnosticSnapshot, ISessionStorage, ILoginBrowser,
/// ICalendarExport and ISetupLauncher.
/// </summary>
public static class TitanServices
{
    public static IServiceCollection AddTitanServices(this IServiceCollection services, AppLinks links, UpdateOptions updates, string preferencesFolder, string updatesFolder)
    {
        // Every service below disposes its HttpClient, so each gets its own from the factory.
        services.AddHttpClient("Titan", client => client.Timeout = TimeSpan.FromSeconds(30));
        // This client's timeout is SetupInstaller.Limit, so the 30 seconds of "Titan" do not cut a
        // setup download short.
        services.AddHttpClient("TitanDownload", client => client.Timeout = SetupInstaller.Limit);
        // Called without a name, this returns a "Titan" client. Only SetupInstaller passes
        // "TitanDownload".
        static HttpClient Client(IServiceProvider provider, string name = "Titan") => provider.GetRequiredService<IHttpClientFactory>().CreateClient(name);
        static T Get<T>(IServiceProvider provider) where T : notnull => provider.GetRequiredService<T>();

        // TryAdd keeps a TimeProvider the caller registered earlier.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton(links).AddSingleton(updates);
        services.AddSingleton<ILoginCallbackFactory, LoopbackLoginCallback>();
        // The factories resolve platform services only when first requested, so the caller may
        // register those after this call.
        services.AddSingleton(provider => new TitanBridgeClient(Client(provider), links, Get<TimeProvider>(provider), Get<IAppDiagnostics>(provider)));
        services.AddSingleton<LoginBroker>();
        services.AddSingleton<TitanAppSession>();
        // IAppSession resolves to the same TitanAppSession singleton the services below receive.
        services.AddSingleton<IAppSession>(Get<TitanAppSession>);
        services.AddSingleton<IEventService>(provider => new LiveEventService(Client(provider), links, Get<TitanAppSession>(provider), Get<IAppDiagnostics>(provider)));
        services.AddSingleton<IExternalLinks, ExternalLinks>();
        services.AddSingleton<IDiagnosticReports>(provider => new DiagnosticReports(Client(provider), links, Get<TitanAppSession>(provider), Get<IDiagnosticSnapshot>(provider), Get<IAppDiagnostics>(provider)));
        services.AddSingleton<INewsService>(provider => new NewsService(Client(provider), links, Get<TimeProvider>(provider), Get<IAppDiagnostics>(provider)));
        services.AddSingleton<IDisplayPreferences>(new DisplayPreferenceStore(preferencesFolder));
        services.AddSingleton(provider => new SetupInstaller(Client(provider, "TitanDownload"), Get<ISetupLauncher>(provider), updatesFolder));
        services.AddSingleton<IUpdateService>(provider => new UpdateService(Client(provider), updates, Get<IAppDiagnostics>(provider), Get<SetupInstaller>(provider)));
        return services;
    }
}
