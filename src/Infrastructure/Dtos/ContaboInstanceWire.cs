using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

/// <summary>
/// Wire shape for a single Contabo instance from GET /compute/instances.
/// </summary>
/// <param name="InstanceId">Contabo instance identifier.</param>
/// <param name="DisplayName">Display name.</param>
/// <param name="ProductId">Contabo product identifier.</param>
/// <param name="Region">Deployment region.</param>
/// <param name="Status">Lifecycle state (e.g. "provisioning", "running", "stopped").</param>
/// <param name="IpConfig">IP configuration.</param>
/// <param name="CpuCores">vCPU count.</param>
/// <param name="RamMb">RAM in megabytes.</param>
/// <param name="DiskMb">Disk in megabytes.</param>
/// <param name="CancelDate">ISO-8601 cancellation timestamp, or null if not cancelled.</param>
internal sealed record ContaboInstanceWire(
    [property: JsonPropertyName("instanceId")] long InstanceId,
    [property: JsonPropertyName("displayName")] string? DisplayName,
    [property: JsonPropertyName("productId")] string? ProductId,
    [property: JsonPropertyName("region")] string? Region,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("ipConfig")] ContaboIpConfigWire? IpConfig,
    [property: JsonPropertyName("cpuCores")] int? CpuCores,
    [property: JsonPropertyName("ramMb")] double? RamMb,
    [property: JsonPropertyName("diskMb")] double? DiskMb,
    [property: JsonPropertyName("cancelDate")] string? CancelDate);
