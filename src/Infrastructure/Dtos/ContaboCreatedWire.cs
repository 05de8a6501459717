using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

/// <summary>The answer to buying a server, naming it.</summary>
internal sealed record ContaboCreatedWire([property: JsonPropertyName("instanceId")] long InstanceId);
