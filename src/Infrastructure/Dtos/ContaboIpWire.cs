using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

/// <summary>
/// Wire shape for a single IP address entry (v4 or v6) in a Contabo instance.
/// </summary>
/// <param name="Ip">The IP address string.</param>
[SuppressMessage("Design", "CA1056:URI-like properties should not be strings", Justification = "IP addresses are Contabo-defined string values.")]
internal sealed record ContaboIpWire(
    [property: JsonPropertyName("ip")] string? Ip);
