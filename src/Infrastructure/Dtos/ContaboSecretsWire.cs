/*
 * One page of the secrets list: pagination details plus the secret entries on that page.
 */
namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

using System.Collections.Generic;
using System.Text.Json.Serialization;

internal sealed record ContaboSecretsWire(
    [property: JsonPropertyName("_pagination")] ContaboPaginationWire Pagination,
    [property: JsonPropertyName("data")] IReadOnlyList<ContaboSecretWire> Data
);
