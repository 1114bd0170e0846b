/*
 * Contract for an app session's sign-in, refresh, sign-out and restore; restore does nothing
 * unless an implementation overrides it.
 */
namespace Titan.Core;

public interface IAppSession
{
  Member? Member { get; }
  DateTimeOffset? ExpiresAt { get; }
  Task SignInAsync(CancellationToken cancellationToken);
  Task RefreshAsync(CancellationToken cancellationToken);
  Task<bool> SignOutAsync();
  Task RestoreAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
