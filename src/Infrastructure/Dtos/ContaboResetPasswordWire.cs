using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

/// <summary>
/// Wire shape for the POST /compute/instances/{id}/actions/resetPassword request body.
/// </summary>
/// <param name="RootPassword">Root password secret ID (integer, not the plaintext).</param>
[SuppressMessage("Design", "CA1056:URI-like properties should not be strings", Justification = "rootPassword is a Contabo-defined integer ID, not a credential.")]
internal sealed record ContaboResetPasswordWire(
    [property: JsonPropertyName("rootPassword")] long RootPassword);
