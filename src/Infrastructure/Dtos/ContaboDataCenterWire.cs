/*
 * One data center entry: its region slug, its display name and the list of capability strings it
 * reports.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

internal sealed record ContaboDataCenterWire(
    [property: JsonPropertyName("regionSlug")] string RegionSlug,
    [property: JsonPropertyName("regionName")] string RegionName,
    [property: JsonPropertyName("capabilities")] IReadOnlyList<string> Capabilities);
