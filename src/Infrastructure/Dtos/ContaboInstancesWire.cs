using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

/// <summary>
/// Wire envelope for paginated instance listing from GET /compute/instances.
/// </summary>
/// <param name="Pagination">Pagination metadata.</param>
/// <param name="Data">List of instance wire objects.</param>
[SuppressMessage("Design", "CA1056:URI-like properties should not be strings", Justification = "Length/GB/GHz and state/tag are Contabo wire names.")]
internal sealed record ContaboInstancesWire(
    [property: JsonPropertyName("_pagination")] ContaboPaginationWire? Pagination,
    [property: JsonPropertyName("data")] IReadOnlyList<ContaboInstanceWire>? Data);
