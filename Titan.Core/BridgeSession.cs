/*
 * Holds one bridge session's fixed token plus a replaceable member and expiry time.
 */
namespace Titan.Core;

internal sealed class BridgeSession(string token, Member member, DateTimeOffset expiresAt)
{
  public string Token { get; } = token;
  public Member Member { get; set; } = member;
  public DateTimeOffset ExpiresAt { get; set; } = expiresAt;
}
