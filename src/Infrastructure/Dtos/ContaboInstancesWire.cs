using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

/// <summary>
/// Wire envelope for paginated instance listing from GET /compute/instances.
/// </summary>
/// <param name="Pagination">Pagination metadata.</param>
/// <param name="Data">List of instance wire objects.</param>
internal sealed record ContaboInstancesWire(
    [property: JsonPropertyName("_pagination")] ContaboPaginationWire? Pagination,
    [property: JsonPropertyName("data")] IReadOnlyList<ContaboInstanceWire>? Data);
