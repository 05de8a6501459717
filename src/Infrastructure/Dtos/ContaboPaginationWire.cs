using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

/// <summary>
/// Wire shape for the pagination block returned by the Contabo list endpoints.
/// </summary>
/// <param name="Size">Number of items per page.</param>
/// <param name="TotalElements">Total number of items.</param>
/// <param name="TotalPages">Total number of pages.</param>
/// <param name="Page">Current page number.</param>
internal sealed record ContaboPaginationWire(
    [property: JsonPropertyName("size")] double? Size,
    [property: JsonPropertyName("totalElements")] double? TotalElements,
    [property: JsonPropertyName("totalPages")] double? TotalPages,
    [property: JsonPropertyName("page")] double? Page);
