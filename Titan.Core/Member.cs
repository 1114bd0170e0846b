/*
 * Immutable member record with an optional bridge version set at creation.
 */
namespace Titan.Core;

public sealed record Member(string Id, string DisplayName, string Role)
{
  public string? BridgeVersion { get; init; }
}
