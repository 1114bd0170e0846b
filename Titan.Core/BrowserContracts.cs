/*
 * Declares contracts for opening external links and a login browser, and for starting an
 * asynchronously disposable login callback that exposes its address.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Titan.Core;

public interface IExternalLinks { void Open(string url); }
public interface ILoginBrowser { void Open(Uri address); }

public interface ILoginCallback : IAsyncDisposable
{
    Uri Address { get; }
}

public interface ILoginCallbackFactory
{
    Task<ILoginCallback> StartAsync(Func<string, string, string, Task<bool>> complete, CancellationToken cancellationToken);
}
