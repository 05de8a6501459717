// Stands in for the panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;

namespace Hostpanel.Sdk.Plugins.VirtualServers;

/// <summary>A plan a virtual server is ordered on; null where the provider does not say.</summary>
public sealed record VirtualServerPlan(string Name, int? CpuCores, long? MemoryBytes, long? DiskBytes);

public sealed record VirtualServerImage(string Id, string Name, string OsType);

public sealed record VirtualServerLocation(string Id, string Name);

/// <summary>A created server: the reference the panel keeps for it, and its addresses.</summary>
public sealed record VirtualServerInstance(string ProvisioningRef, string? Ipv4, string? Ipv6, string? Ipv4Bid);

/// <summary>When the server goes away; null when it is gone already.</summary>
public sealed record VirtualServerTermination(DateTimeOffset? RemovalAt)
{
    public static VirtualServerTermination Removed { get; } = new((DateTimeOffset?)null);
}

/// <summary>A root password handed back to the panel; null when the provider hands none back.</summary>
public sealed record VirtualServerRootPassword(string? Password);

/// <summary>A console session.</summary>
public sealed record VirtualServerConsole;

/// <summary>What a server is and draws, read at <paramref name="ReadAt"/>.</summary>
public sealed record VirtualServerUsage(
    VirtualServerPowerState? PowerState,
    int? CpuCores,
    long? MemoryBytes,
    long? DiskBytes,
    DateTimeOffset ReadAt);

public sealed record VirtualServerCatalogContext(PanelServerConnection Server);

public sealed record VirtualServerCreateContext(
    PanelServerConnection Server,
    PanelService Service,
    string Name,
    VirtualServerPlan Plan,
    string ImageId,
    string? LocationId,
    string RootPassword,
    string? SshPublicKey);

public sealed record VirtualServerRebuildContext(
    PanelServerConnection Server,
    PanelService Service,
    string ImageId,
    string RootPassword,
    string? SshPublicKey);

/// <summary>The jobs the panel dispatches to a virtual server provider.</summary>
public interface IVirtualServerPlugin
{
    Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateServerAsync(VirtualServerCreateContext context, CancellationToken ct);

    Task<PanelActionResult> StartServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> StopServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> RebootServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> SuspendServerAsync(PanelSuspendContext context, CancellationToken ct);

    Task<PanelActionResult> UnsuspendServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> TerminateServerAsync(PanelTerminateContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerTermination, PanelRefusalReason>> TerminateOrScheduleServerAsync(PanelTerminateContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildServerAsync(VirtualServerRebuildContext context, CancellationToken ct);

    Task<PanelActionResult> ChangePlanAsync(PanelChangePackageContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(PanelChangePasswordContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> CreateConsoleSessionAsync(PanelAccountContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> GetServerUsageAsync(PanelAccountContext context, CancellationToken ct);

    Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(VirtualServerCatalogContext context, CancellationToken ct);

    Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(VirtualServerCatalogContext context, CancellationToken ct);

    Task<ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>> ListLocationsAsync(VirtualServerCatalogContext context, CancellationToken ct);

    Task<PanelConnectionTestResult> TestServerConnectionAsync(PanelTestConnectionContext context, CancellationToken ct);
}

/// <summary>A provider whose accounts the panel can list and take over.</summary>
public interface IVirtualServerListPlugin
{
    Task<PanelAccountListResult> ListServersAsync(PanelListAccountsContext context, CancellationToken ct);
}
