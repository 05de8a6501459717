/*
 * Error body whose StatusCode stays null, not zero, when the JSON omits statusCode.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

internal sealed record ContaboErrorWire(
    [property: JsonPropertyName("statusCode")] int? StatusCode);
