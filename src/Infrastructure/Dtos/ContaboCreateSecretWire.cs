/*
 * Request body holding a secret's name, value and type under JSON field names.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

internal sealed record ContaboCreateSecretWire(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("type")] string Type)
{
    /// <summary>
    /// Replaces the generated record ToString, which would print every property, so logging shows
    /// *** in place of Value.
    /// </summary>
    public override string ToString() =>
        $"ContaboCreateSecretWire {{ Name = {Name}, Value = ***, Type = {Type} }}";
}
