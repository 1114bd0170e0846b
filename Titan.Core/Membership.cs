/*
 * Admits only the exact, case-sensitive roles "rekrut" and "vollmitglied".
 */
namespace Titan.Core;

public static class Membership
{
  public static bool IsAllowed(string role) => role is "rekrut" or "vollmitglied";
}
