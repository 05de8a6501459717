/*
 * One page of data centers: the "data" entries plus the pagination block read from "_pagination".
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

internal sealed record ContaboDataCentersWire(
    [property: JsonPropertyName("_pagination")] ContaboPaginationWire Pagination,
    [property: JsonPropertyName("data")] IReadOnlyList<ContaboDataCenterWire> Data);
