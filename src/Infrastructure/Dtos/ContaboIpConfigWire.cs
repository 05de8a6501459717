using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

/// <summary>
/// Wire sub-object containing IPv4 and IPv6 address bindings for a Contabo instance.
/// </summary>
/// <param name="V4">IPv4 binding.</param>
/// <param name="V6">IPv6 binding.</param>
internal sealed record ContaboIpConfigWire(
    [property: JsonPropertyName("v4")] ContaboIpWire? V4,
    [property: JsonPropertyName("v6")] ContaboIpWire? V6);
