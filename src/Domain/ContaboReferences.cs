using System.Globalization;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// Reads and writes the reference the plugin keeps for each service: the Contabo identifier of the
/// instance it holds, nothing for a service created before the instance came into being. Contabo
/// identifies instances with 64-bit integers, so the reference is kept as the decimal text, exact
/// where a JSON number would be rounded.
/// </summary>
public static class ContaboReferences
{
    /// <summary>The most digits a 64-bit integer has; a longer reference names none.</summary>
    private const int MaxDigits = 19;

    /// <summary>The reference for a Contabo identifier.</summary>
    public static string Format(long id) => id.ToString(CultureInfo.InvariantCulture);

    /// <summary>The identifier a reference names, or nothing where it carries no identifier.</summary>
    public static long? Parse(string? reference)
    {
        // Anything longer than 19 characters, or holding a sign, space or non-ASCII digit, names
        // no identifier.
        if (string.IsNullOrEmpty(reference) || reference.Length > MaxDigits
            || !reference.All(char.IsAsciiDigit))
        {
            return null;
        }

        // Nineteen digits can still pass 9,223,372,036,854,775,807, and then TryParse fails and
        // gives null. Zero, written as "0" or "000", is not an identifier either.
        return long.TryParse(reference, NumberStyles.None, CultureInfo.InvariantCulture, out var id)
            && id > 0
                ? id
                : null;
    }
}
