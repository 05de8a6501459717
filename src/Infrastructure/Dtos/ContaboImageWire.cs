/*
 * One image entry mapped from the imageId, name and osType JSON fields, all kept as strings.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

internal sealed record ContaboImageWire(
    [property: JsonPropertyName("imageId")] string ImageId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("osType")] string OsType);
