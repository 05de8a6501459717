using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

/// <summary>
/// Wire shape for the PUT /compute/instances/{id} reinstall request body.
/// </summary>
/// <param name="ImageId">The Contabo image UUID to reinstall.</param>
/// <param name="SshKeys">Optional list of SSH key IDs to inject.</param>
/// <param name="RootPassword">Root password secret ID (integer, not the plaintext).</param>
/// <param name="DefaultUser">The default OS user (e.g. "root").</param>
internal sealed record ContaboReinstallWire(
    [property: JsonPropertyName("imageId")] string? ImageId,
    [property: JsonPropertyName("sshKeys"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<long>? SshKeys,
    [property: JsonPropertyName("rootPassword")] long RootPassword,
    [property: JsonPropertyName("defaultUser")] string? DefaultUser);
