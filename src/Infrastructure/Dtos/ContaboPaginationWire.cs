using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

/// <summary>
/// Wire shape for the pagination block returned by the Contabo instance list endpoint.
/// </summary>
/// <param name="Size">Number of items per page.</param>
/// <param name="TotalElements">Total number of instances.</param>
/// <param name="TotalPages">Total number of pages.</param>
/// <param name="Page">Current page number.</param>
[SuppressMessage("Design", "CA1056:URI-like properties should not be strings", Justification = "Pagination property names are Contabo-defined.")]
internal sealed record ContaboPaginationWire(
    [property: JsonPropertyName("size")] double? Size,
    [property: JsonPropertyName("totalElements")] double? TotalElements,
    [property: JsonPropertyName("totalPages")] double? TotalPages,
    [property: JsonPropertyName("page")] double? Page);
