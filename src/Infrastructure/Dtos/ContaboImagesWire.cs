/*
 * One page of images: the "data" entries plus the pagination block read from "_pagination".
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

internal sealed record ContaboImagesWire(
    [property: JsonPropertyName("_pagination")] ContaboPaginationWire Pagination,
    [property: JsonPropertyName("data")] IReadOnlyList<ContaboImageWire> Data);
