using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// Judges the names a panel hands the plugin. The rule is the API's: no leading or trailing space
/// and under 256 characters.
/// </summary>
public static class ContaboNames
{
    /// <summary>The longest name Contabo records.</summary>
    public const int MaxLength = 255;

    /// <summary>
    /// Whether a name is one Contabo records as sent — present, under the recorded length, with
    /// neither end of it a space, and free of control characters.
    /// </summary>
    public static bool IsValid(string? name) =>
        !string.IsNullOrEmpty(name)
        && name.Length <= MaxLength
        && name.Trim().Length == name.Length
        && !name.Any(char.IsControl);
}
