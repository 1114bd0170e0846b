/*
 * Runs the Bridge web application on an in-process test server and builds the app's services with
 * AddTitanServices, binding the Windows-facing interfaces to the classes below. Every client from
 * the HTTP client factory is routed to that server. The provider is built lazily on first Get, so
 * registrations must be added before then. Disposal releases any provider the host built, then the
 * app, then the temporary folder.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Titan.Bridge;
using Titan.Core;
using Titan.Hosting;

namespace Titan.Tests;

/// <summary>
/// The website stand-in hosted in-process, with the app's real services joined by AddTitanServices
/// as the desktop start joins them; only the Windows services are replaced by the doubles below.
/// </summary>
public sealed class BridgeHost : IAsyncDisposable
{
    public const string Origin = "https://bridge.test/";
    readonly WebApplication app;
    /// <summary>
    /// Each host gets its own temp folder holding the logs, the app data and the update downloads,
    /// and disposal deletes it recursively.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("titan-tests").FullName;
    public BridgeSettings Settings => app.Services.GetRequiredService<BridgeSettings>();
    public BridgeState State => app.Services.GetRequiredService<BridgeState>();
    /// <summary>
    /// This instance is handed to AddTitanServices, so tests can repoint a link such as NewsFeed
    /// after start.
    /// </summary>
    public AppLinks Links { get; } = new()
    {
        Website = Origin, Wiki = "https://wiki.bridge.test/", Ocap = "https://ocap.bridge.test/", Calendar = Origin + "event-directory/kalender/",
        NewsPage = Origin + "category/aktuelles/news/", NewsFeed = Origin + "wp-json/titan-app/v1/news"
    };
    public UpdateOptions Updates { get; } = new() { ManifestUrl = Origin + "titan-updates/manifest.json" };
    public MemoryStorage Storage { get; } = new();
    public TestBrowser Browser { get; }
    public TestLog Log { get; }
    public TestPlatform Platform { get; } = new();
    public IServiceCollection Services { get; }
    ServiceProvider? provider;
    /// <summary>
    /// A collection that is itself a provider is used as is. Otherwise a provider is built once and
    /// cached, and later changes to Services are not seen.
    /// </summary>
    public IServiceProvider Provider => Services as IServiceProvider ?? (provider ??= Services.BuildServiceProvider());
    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();
    public HttpClient Website() => new(app.GetTestServer().CreateHandler());

    BridgeHost(WebApplication app, IServiceCollection? services)
    {
        this.app = app;
        Browser = new(this);
        Log = new(Path.Combine(Folder, "Logs"));
        Services = (services ?? new ServiceCollection())
            .AddSingleton<IAppDiagnostics>(Log).AddSingleton<IDiagnosticSnapshot>(Log).AddSingleton<ISessionStorage>(Storage)
            .AddSingleton<ILoginBrowser>(Browser).AddSingleton<ICalendarExport>(Platform).AddSingleton<ISetupLauncher>(Platform)
            .AddTitanServices(Links, Updates, Folder, Path.Combine(Folder, "Temp", "Updates"));
        // Every factory-created client gets the test server's handler as its primary handler, so
        // service requests never leave the process.
        Services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => app.GetTestServer().CreateHandler()));
    }

    public static async Task<BridgeHost> StartAsync(IServiceCollection? services = null)
    {
        var app = Bridge.Bridge.Create([], builder => builder.WebHost.UseTestServer());
        await app.StartAsync();
        return new BridgeHost(app, services);
    }

    /// <summary>
    /// SignInMember chooses whom the website signs in, and Member is expected to be set once the
    /// session's sign-in completes.
    /// </summary>
    public async Task<Member> SignInAsync(string memberId = "3")
    {
        Settings.SignInMember = memberId;
        var session = Get<TitanAppSession>();
        await session.SignInAsync(CancellationToken.None);
        return session.Member!;
    }

    public async ValueTask DisposeAsync()
    {
        // Only a provider this host built is disposed here; a supplied one is left to its owner.
        if (provider is not null) await provider.DisposeAsync();
        await app.DisposeAsync();
        Directory.Delete(Folder, true);
    }
}

/// <summary>Stands in for the system browser: follows the authorize redirect to the loopback listener.</summary>
public sealed class TestBrowser(BridgeHost host) : ILoginBrowser
{
    public Func<Uri, Uri> Tamper { get; set; } = address => address;
    public bool Fail { get; set; }
    public List<Uri> Opened { get; } = [];

    public void Open(Uri address)
    {
        if (Fail) throw new LoginException("Der Standardbrowser konnte nicht geöffnet werden.", code: "browser_unavailable");
        Opened.Add(address);
        // Every address is recorded, but only those on Origin's host are followed.
        if (address.Host != new Uri(BridgeHost.Origin).Host) return;
        // Runs unawaited so Open returns at once. If the website answers with a Location header,
        // that callback is requested with a plain client to reach the loopback listener.
        _ = Task.Run(async () =>
        {
            using var website = host.Website();
            using var page = await website.GetAsync(Tamper(address));
            using var loopback = new HttpClient();
            if (page.Headers.Location is { } callback) (await loopback.GetAsync(callback)).Dispose();
        });
    }
}

public sealed class MemoryStorage : ISessionStorage
{
    public SavedSession? Saved { get; set; }
    public SavedSession? Read() => Saved;
    public void Write(SavedSession session) => Saved = session;
    public void Delete() => Saved = null;
}

/// <summary>The diagnostics as the desktop's AppDiagnostics wraps them: the real DiagnosticLog.</summary>
public sealed class TestLog(string folder) : IAppDiagnostics, IDiagnosticSnapshot
{
    /// <summary>
    /// Both diagnostics interfaces are registered with this one instance, so what the services
    /// record can be read back.
    /// </summary>
    readonly DiagnosticLog log = new(folder, null);
    public void Record(string operation, Exception exception) => log.Record(operation, exception);
    public void Event(string operation) => log.Event(operation);
    public void Timing(string operation, long milliseconds, int? status = null) => log.Timing(operation, milliseconds, status);
    public string Read() => log.Read();
}

/// <summary>Records what reaches the save dialog and the setup launcher.</summary>
public sealed class TestPlatform : ICalendarExport, ISetupLauncher
{
    public List<PlatoonEvent> Exported { get; } = [];
    public List<(string Path, byte[] Content)> Started { get; } = [];
    public Task<bool> SaveAsync(PlatoonEvent item) { Exported.Add(item); return Task.FromResult(true); }
    /// <summary>
    /// Reads the file at call time, so the recorded content survives later deletion of the setup
    /// file, and a missing file throws here.
    /// </summary>
    public void Start(string setupPath) => Started.Add((setupPath, File.ReadAllBytes(setupPath)));
}
