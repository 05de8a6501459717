/*
 * Request body for creating an instance, written with JSON field names. SshKeys is left out of the
 * JSON when null, RootPassword goes out as a number, and DefaultUser has no ignore attribute, so
 * the serializer options decide how its null is handled.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

internal sealed record ContaboCreateInstanceWire(
    [property: JsonPropertyName("imageId")] string ImageId,
    [property: JsonPropertyName("productId")] string ProductId,
    [property: JsonPropertyName("region")] string Region,
    [property: JsonPropertyName("sshKeys")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<long>? SshKeys,
    [property: JsonPropertyName("rootPassword")] long RootPassword,
    [property: JsonPropertyName("period")] int Period,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("defaultUser")] string? DefaultUser);
