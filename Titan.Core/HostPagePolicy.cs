/*
 * Checks that the host page's img-src directive lists the configured website origin. It throws
 * HostPageConfigurationException when the directive is missing or doesn't name that origin.
 */
using System.Text.RegularExpressions;

namespace Titan.Core;

/// <summary>Protects the shell content security policy against drifting away from the configured website.</summary>
public static class HostPagePolicy
{
    private static readonly Regex ImageSource = new("img-src\\s+([^;\"<>]+)", RegexOptions.CultureInvariant);

    public static void ValidateImages(string hostPage, AppLinks links)
    {
        links.Validate();
        var match = ImageSource.Match(hostPage);
        // Validate runs first, so this parse cannot fail on a malformed Website. GetLeftPart gives
        // scheme and authority without a trailing slash, the form a policy source is compared in.
        var origin = new Uri(links.Website).GetLeftPart(UriPartial.Authority);
        if (!match.Success || !match.Groups[1].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
               .Any(source => source.Equals(origin, StringComparison.OrdinalIgnoreCase)))
        {
            throw new HostPageConfigurationException("Webseitenadresse und Bildfreigabe der App stimmen nicht überein. Bitte die App-Konfiguration prüfen.");
        }
    }
}

public sealed class HostPageConfigurationException(string message) : InvalidOperationException(message);
