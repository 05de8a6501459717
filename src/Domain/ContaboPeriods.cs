using System;
using System.Globalization;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// The billing months Contabo's order endpoint takes — <c>periodicity</c> accepts 1, 12, and 24,
/// and an order for any other value is declined.
/// </summary>
public static class ContaboPeriods
{
    /// <summary>The month count the plugin orders an instance for when the panel names none.</summary>
    public const int Default = 1;

    /// <summary>The month counts Contabo accepts, lowest first.</summary>
    private static readonly int[] Allowed = [1, 12, 24];

    /// <summary>
    /// Reads a month count that is one of the allowed ones — the default when <paramref name="text"/>
    /// names none, nothing for a count Contabo would decline.
    /// </summary>
    public static int? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Default;
        }

        // NumberStyles.None takes no sign, space or separator, so the text is trimmed first. " 12
        // " gives 12, while "+12", "1,2" and "6" give null, as does a count too large for an int.
        return int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var months)
            && Allowed.Contains(months)
                ? months
                : null;
    }
}
