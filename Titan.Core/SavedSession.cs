/*
 * Persisted token, member id and expiry; ToString returns fixed text without the token.
 */
namespace Titan.Core;

public sealed class SavedSession
{
  public string Token { get; set; } = "";
  public string MemberId { get; set; } = "";
  public DateTimeOffset ExpiresAt { get; set; }
  public override string ToString() => "SavedSession (protected)";
}
