using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

/// <summary>
/// Wire shape for the POST /compute/instances/{id}/actions/resetPassword request body.
/// </summary>
/// <param name="RootPassword">Root password secret ID (integer, not the plaintext).</param>
internal sealed record ContaboResetPasswordWire(
    [property: JsonPropertyName("rootPassword")] long RootPassword);
