/*
 * Token response: the access token and its lifetime, which may be absent.
 */
namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

using System.Text.Json.Serialization;

internal sealed record ContaboTokenWire(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("expires_in")] int? ExpiresIn
)
{
    /// <summary>
    /// Masks the access token so that formatting this record leaves it out.
    /// </summary>
    public override string ToString() =>
        $"ContaboTokenWire {{ AccessToken = ***, ExpiresIn = {ExpiresIn} }}";
}
