/*
 * Error body of a token request; the error code may be absent.
 */
namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

using System.Text.Json.Serialization;

internal sealed record ContaboTokenErrorWire([property: JsonPropertyName("error")] string? Error);
