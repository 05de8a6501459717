/*
 * One secret entry from a list response: its numeric id and name.
 */
namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

using System.Text.Json.Serialization;

internal sealed record ContaboSecretWire(
    [property: JsonPropertyName("secretId")] long SecretId,
    [property: JsonPropertyName("name")] string Name
);
