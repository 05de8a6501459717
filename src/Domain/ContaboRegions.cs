using System.Collections.Generic;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// The region slugs the plugin offers; where Contabo adds one the list needs a new row.
/// </summary>
public static class ContaboRegions
{
    /// <summary>The region an order means when it names none.</summary>
    public const string Default = "EU";

    /// <summary>The region slugs the plugin offers, in the order a listing shows them.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        "EU", "US-central", "US-east", "US-west", "SIN", "UK", "AUS", "JPN", "IND",
    ];

    /// <summary>Whether <paramref name="slug"/> is one the plugin offers.</summary>
    public static bool IsKnown(string? slug) => slug is not null && All.Contains(slug, System.StringComparer.Ordinal);
}
