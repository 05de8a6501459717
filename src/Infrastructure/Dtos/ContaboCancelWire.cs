using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

/// <summary>The empty body of a request to cancel a server.</summary>
internal sealed record ContaboCancelWire;

/// <summary>Contabo's answer on naming when the server will leave.</summary>
internal sealed record ContaboCancelEnvelopeWire([property: JsonPropertyName("data")] IReadOnlyList<ContaboCancelledWire> Data);

/// <summary>When the named server will leave, day by day.</summary>
internal sealed record ContaboCancelledWire([property: JsonPropertyName("cancelDate")] string? CancelDate);
