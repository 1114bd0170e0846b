using System.Globalization;
using System.Text;

namespace Titan.UI.Components;

/// <summary>
/// Feedback of one action source (report, install, update, refresh, campaign). Running notices stay
/// until replaced; ReportId is the confirmed fault report number.
/// </summary>
public sealed record ActionNotice(string Source, string Message, bool Error = false, bool Running = false, string? ReportId = null);

public static class EventImage
{
    /// <summary>
    /// The CSS background-image value for an event image: none without one, otherwise a quoted
    /// url() in which every character outside a plain URL set is a CSS escape, so the address can
    /// never end the string or the declaration.
    /// </summary>
    public static string Background(string image)
    {
        if (string.IsNullOrEmpty(image)) return "none";
        var value = new StringBuilder("url(\"");
        foreach (var rune in image.EnumerateRunes())
            value.Append(rune.IsAscii && (char.IsAsciiLetterOrDigit((char)rune.Value) || "/:.-_~?&=%#+,!*@".Contains((char)rune.Value))
                ? rune.ToString() : "\\" + rune.Value.ToString("x", CultureInfo.InvariantCulture) + " ");
        return value.Append("\")").ToString();
    }
}
