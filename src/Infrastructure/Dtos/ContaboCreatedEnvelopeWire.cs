using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

/// <summary>The answer to buying a server: Contabo names it only now, in its usual data array.</summary>
internal sealed record ContaboCreatedEnvelopeWire([property: JsonPropertyName("data")] IReadOnlyList<ContaboCreatedWire> Data);
