using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

/// <summary>
/// Wire shape for a single IP address entry (v4 or v6) in a Contabo instance.
/// </summary>
/// <param name="Ip">The IP address string.</param>
internal sealed record ContaboIpWire(
    [property: JsonPropertyName("ip")] string? Ip);
