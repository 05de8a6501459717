/*
 * Request body that sets a secret's value.
 */
namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

using System.Text.Json.Serialization;

internal sealed record ContaboUpdateSecretWire([property: JsonPropertyName("value")] string Value)
{
    /// <summary>
    /// Masks the value so that formatting the body leaves it out.
    /// </summary>
    public override string ToString() => "ContaboUpdateSecretWire { Value = *** }";
}
