using System;
using System.Collections.Generic;
using System.Linq;
using Hostpanel.Sdk.Plugins.VirtualServers;

namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// The Cloud VPS products the plugin lists, with the disk size each one reports. Keys are
/// Contabo's <c>productId</c> strings.
/// </summary>
public static class ContaboPlans
{
    /// <summary>
    /// The constant is a long, so the multiplication below runs in long. A 100 GB plan reports
    /// 107,374,182,400 bytes.
    /// </summary>
    private const long BytesPerGigabyte = 1024L * 1024L * 1024L;

    /// <summary>
    /// Row order is the order All lists. Sizes do not rise down the table. IsKnown matches
    /// ordinally, so "v153" is not known. A row added here is both listed and let through on
    /// orders.
    /// </summary>
    private static readonly (string Plan, int Gigabytes)[] Table =
    [
        ("V153", 100), ("V154", 200), ("V155", 300), ("V156", 400), ("V157", 500), ("V158", 600),
        ("V159", 150), ("V160", 300), ("V161", 450), ("V162", 600), ("V163", 750), ("V164", 900),
        ("V8", 180), ("V9", 240), ("V10", 360), ("V11", 480), ("V16", 720),
    ];

    /// <summary>The plans the listing serves, in order.</summary>
    public static IReadOnlyList<VirtualServerPlan> All { get; } = Table
        .Select(row => new VirtualServerPlan(row.Plan, null, null, row.Gigabytes * BytesPerGigabyte))
        .ToArray();

    /// <summary>
    /// Whether <paramref name="productId"/> is one the listing serves, so an order naming any other
    /// identifier is refused here rather than left to Contabo.
    /// </summary>
    public static bool IsKnown(string? productId) =>
        productId is not null && Table.Any(row => string.Equals(row.Plan, productId, StringComparison.Ordinal));
}
