/*
 * Exposes the running assembly's version number as a string.
 */
namespace Titan.Core;

public static class AppRelease
{
    public static string Version => typeof(AppRelease).Assembly.GetName().Version!.ToString();
}
