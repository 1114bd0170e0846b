/*
 * Starts a throwaway Kestrel host on a loopback port chosen by the OS, with one GET route that
 * receives the OAuth redirect. Each request is checked, then passed to the caller's complete
 * delegate, whose boolean picks the browser text and status code. StartAsync returns a Listener
 * holding the real callback URI. Disposing the Listener stops the host with a five-second limit
 * and then disposes it.
 */
using Titan.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Titan.Hosting;

// Separate, short-lived loopback listener for the OAuth redirect.
public sealed class LoopbackLoginCallback : ILoginCallbackFactory
{
    public async Task<ILoginCallback> StartAsync(
        Func<string, string?, string?, Task<bool>> complete,
        CancellationToken cancellationToken)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            Args = Array.Empty<string>(), ContentRootPath = AppContext.BaseDirectory
        });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options =>
        {
            // Port 0 lets the OS pick a free port, so the actual address is known only after start
            // and is read back from app.Urls.
            options.Listen(System.Net.IPAddress.Loopback, 0); options.Limits.MaxRequestLineSize = 4096;
            // A limit of 0 rejects any request body, since the redirect carries its data only in
            // the query.
            options.Limits.MaxRequestBodySize = 0;
        });
        WebApplication app = builder.Build();
        app.MapGet("/titan/oauth/callback", async (HttpContext context) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";
            context.Response.Headers["Content-Security-Policy"] = "default-src 'none'; frame-ancestors 'none'; base-uri 'none'";
            IQueryCollection q = context.Request.Query;
            if (context.Request.Host.Value != "127.0.0.1:" + context.Connection.LocalPort
                || context.Request.QueryString.Value?.Length > 2048
                || q["state"].Count != 1 || q["code"].Count > 1 || q["error"].Count > 1
                || q.ContainsKey("code") == q.ContainsKey("error"))
                return Results.Text("Ungültige Anmelderückleitung.", statusCode: 400);
            // The delegate gets the state, then the code or null, then the error or null.
            bool success = await complete(q["state"]!, q["code"].FirstOrDefault(), q["error"].FirstOrDefault());
            return Results.Text(success
                ? "Anmeldung erfolgreich. Kehre zum TITAN-Appfenster zurück. Diesen Browser-Tab kannst du schließen."
                : "Anmeldung nicht abgeschlossen. Bitte kehre zum TITAN-Appfenster zurück.", statusCode: success ? 200 : 400);
        });
        // If startup fails, the host is disposed before rethrowing.
        try
        {
            await app.StartAsync(cancellationToken);
            // Single throws unless exactly one URL is bound, which matches the single Listen call.
            string address = app.Urls.Single();
            return new Listener(app, new Uri(new Uri(address), "/titan/oauth/callback"));
        }
        catch { await app.DisposeAsync(); throw; }
    }
    private sealed class Listener(WebApplication app, Uri address) : ILoginCallback
    {
        #pragma warning disable CA1822 // Interface contract exposes instance property.
        public Uri Address => address;
        public async ValueTask DisposeAsync()
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // The finally block disposes the host even when stopping times out or throws.
            try { await app.StopAsync(timeout.Token); } finally { await app.DisposeAsync(); }
        }
    }
}
