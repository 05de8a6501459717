using System;
using System.Globalization;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// Writes the store keys the plugin keeps its marks on a service under.
/// </summary>
public static class ContaboMarkKeys
{
    /// <summary>The tail ahead of the mark every service's marks share.</summary>
    public const string Prefix = "instance:";

    /// <summary>The value the store keeps for a mark that is set.</summary>
    public const string SetValue = "1";

    /// <summary>The word the suspended mark keeps after a service's identifier.</summary>
    private const string SuspendedWord = "suspended";

    /// <summary>The tail a mark on a service keeps.</summary>
    /// <exception cref="InvalidOperationException">The mark is a value this code does not handle.</exception>
    public static string For(long id, ContaboMark mark)
    {
        // Each new ContaboMark value needs its own arm here, or building its key throws.
        var tail = mark switch
        {
            ContaboMark.Suspended => SuspendedWord,
            _ => throw new InvalidOperationException("The mark is a value this code does not handle."),
        };

        // Invariant digits keep the key the same in every culture. Id 42 with Suspended gives
        // "instance:42:suspended".
        return Prefix + id.ToString(CultureInfo.InvariantCulture) + ":" + tail;
    }
}
