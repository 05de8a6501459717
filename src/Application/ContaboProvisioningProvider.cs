using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Contabo.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Contabo.Domain;
using Renrelia.Hostpanel.Plugins.Contabo.Infrastructure;
using Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Contabo.Application;

/// <summary>
/// The Contabo <i>virtual server</i> provisioning provider the panel dispatches lifecycle
/// work to. Every public lifecycle method funnels through <see cref="OnAccountAsync{TResult}"/>:
/// resolve the typed endpoint, build an <see cref="IContaboApi"/>, and run the operation —
/// unusable credentials short-circuit to a benign per-operation result <i>without</i> ever
/// building a client (so no HTTP call fires). Behaviour lives in collaborators; the provider
/// wires and routes.
///
/// <para>The provider is stateless per call: the OAuth password-grant token is cached in the
/// token cache every per-call client shares, the suspension mark stays in the panel's per-
/// deployment plugin store, and root passwords and SSH keys stay in Contabo secrets — none
/// live on the instance.</para>
///
/// <para><b>Time:</b> the injected <see cref="TimeProvider"/> drives every deadline, token expiry,
/// state wait and catalog lifetime, so tests drive virtual time deterministically without a
/// sleeper of their own.</para>
/// </summary>
public sealed class ContaboProvisioningProvider
    : ProvisioningProviderBase,
      IVirtualServerListPlugin,
      IVirtualServerPlugin
{
    /// <summary>
    /// Passed to the base constructor as this provider's plugin id.
    /// </summary>
    public const string PluginId = "contabo";

    /// <summary>
    /// Asked for a new client on every dispatched operation, not once at construction.
    /// </summary>
    private readonly IPanelTransport _transport;
    private readonly TimeProvider _time;
    /// <summary>
    /// This cache is an instance field, not per call, because every client built in OnAccountAsync
    /// receives this same cache. Replacing it per call would force a new token request on every
    /// operation.
    /// </summary>
    private readonly ContaboTokenCache _tokens = new();
    private readonly ContaboPowerOperations _power;
    private readonly ContaboLifecycleOperations _lifecycle;
    private readonly ContaboReadOperations _reads;

    /// <summary>Production (transport-integration) constructor — the system clock.</summary>
    public ContaboProvisioningProvider(
        IConfiguration configuration,
        ILogger<ContaboProvisioningProvider> logger,
        IPanelTransport transport,
        IPluginStore store)
        : this(configuration, logger, transport, store, TimeProvider.System)
    {
    }

    /// <summary>Constructor with an explicit clock.</summary>
    internal ContaboProvisioningProvider(
        IConfiguration configuration,
        ILogger<ContaboProvisioningProvider> logger,
        IPanelTransport transport,
        IPluginStore store,
        TimeProvider time)
        : base(PluginId, configuration, logger)
    {
        _transport = transport;
        // Kept so each per-call API client runs its deadlines and token expiry on the same clock that
        // the collaborators use.
        _time = time;
        // One mark store backs power, lifecycle and reads, so a mark written by one group of
        // operations is visible to the others through the same plugin store.
        var marks = new ContaboMarkStore(store);
        // The state wait gets the same clock as the provider, so waits for a power state follow
        // virtual time in tests alongside the API client's deadlines.
        _power = new ContaboPowerOperations(logger, marks, new ContaboStateWait(time));
        _lifecycle = new ContaboLifecycleOperations(logger, marks, new ContaboSecretStore(logger));
        // Reads get the clock directly, unlike the power operations, which receive it only through
        // the state wait.
        _reads = new ContaboReadOperations(time, marks);
    }

    /// <summary>Create the server.</summary>
    public Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateServerAsync(
        VirtualServerCreateContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, Denied<VirtualServerInstance>(),
            api => _lifecycle.CreateAsync(api, context, Setting(ContaboConfigKeys.Region), Setting(ContaboConfigKeys.Period), ct));

    /// <summary>Start — Contabo's cheap boot-if-stopped idempotent start.</summary>
    public Task<PanelActionResult> StartServerAsync(PanelAccountContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(), api => _power.StartAsync(api, context.Service, ct));

    /// <summary>Stop.</summary>
    public Task<PanelActionResult> StopServerAsync(PanelAccountContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(), api => _power.StopAsync(api, context.Service, ct));

    /// <summary>Reboot.</summary>
    public Task<PanelActionResult> RebootServerAsync(PanelAccountContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(), api => _power.RebootAsync(api, context.Service, ct));

    /// <summary>Suspend.</summary>
    public Task<PanelActionResult> SuspendServerAsync(PanelSuspendContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(), api => _power.SuspendAsync(api, context.Service, ct));

    /// <summary>Unsuspend.</summary>
    public Task<PanelActionResult> UnsuspendServerAsync(PanelAccountContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(), api => _power.UnsuspendAsync(api, context.Service, ct));

    /// <summary>Immediate terminate (refund-eligible window).</summary>
    public Task<PanelActionResult> TerminateServerAsync(PanelTerminateContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(), api => _lifecycle.TerminateAsync(api, context.Service, ct));

    /// <summary>Scheduled-at-period-end terminate — the period-end cancellation path.</summary>
    public Task<ValueResult<VirtualServerTermination, PanelRefusalReason>> TerminateOrScheduleServerAsync(
        PanelTerminateContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, Denied<VirtualServerTermination>(),
            api => _lifecycle.TerminateOrScheduleAsync(api, context.Service, ct));

    /// <summary>Rebuild/reinstall with an image. Contabo returns no raw credential — the
    /// password is published out of band, so the result carries none.</summary>
    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildServerAsync(
        VirtualServerRebuildContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, Denied<VirtualServerRootPassword>(),
            api => _lifecycle.RebuildAsync(api, context, ct));

    /// <summary>Plan change.</summary>
    public Task<PanelActionResult> ChangePlanAsync(PanelChangePackageContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, DeniedAction(), api => _lifecycle.ChangePlanAsync(api, context, ct));

    /// <summary>Root-password reset — the new password is saved as a Contabo secret first.</summary>
    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(
        PanelChangePasswordContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, Denied<VirtualServerRootPassword>(),
            api => _lifecycle.ResetRootPasswordAsync(api, context, ct));

    /// <summary>
    /// No API console-session route — refused. The portal tells the operator where
    /// the console lives rather than us minting a session.
    /// </summary>
    public Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> CreateConsoleSessionAsync(
        PanelAccountContext context, CancellationToken ct) =>
        Task.FromResult(ContaboReadOperations.Console());

    /// <summary>Measured resource-usage aggregates — never a provider quota.</summary>
    public Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> GetServerUsageAsync(
        PanelAccountContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, Denied<VirtualServerUsage>(), api => _reads.UsageAsync(api, context.Service, ct));

    /// <summary>Cached image catalog for a location.</summary>
    public Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        VirtualServerCatalogContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, Denied<IReadOnlyList<VirtualServerImage>>(), api => _reads.ListImagesAsync(api, ct));

    /// <summary>
    /// The static plan catalog — never looked up dynamically at order time. No API call.
    /// </summary>
    public Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(
        VirtualServerCatalogContext context, CancellationToken ct) =>
        Task.FromResult<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>>(ContaboReadOperations.Plans());

    /// <summary>Locations exposed to the panel during provisioning.</summary>
    public Task<ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>> ListLocationsAsync(
        VirtualServerCatalogContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, Denied<IReadOnlyList<VirtualServerLocation>>(), api => _reads.ListLocationsAsync(api, ct));

    /// <summary>Validate the configured server-level credentials.</summary>
    public Task<PanelConnectionTestResult> TestServerConnectionAsync(
        PanelTestConnectionContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, PanelConnectionTestResult.Failed(PanelConnectionOutcome.ProviderRefused),
            api => ContaboReadOperations.TestConnectionAsync(api, ct));

    /// <summary>
    /// Discover provider-owned Contabo compute resources and map them onto panel accounts —
    /// the migration enumeration, paged by the context's cursor.
    /// </summary>
    public Task<PanelAccountListResult> ListServersAsync(PanelListAccountsContext context, CancellationToken ct) =>
        OnAccountAsync(context.Server, PanelAccountListResult.Refused(PanelRefusalReason.ProviderRefused),
            api => _reads.ListServersAsync(api, context.Cursor, ct));

    /// <summary>The deny-all refusal for an action result.</summary>
    private static PanelActionResult DeniedAction() => PanelActionResult.Refused(PanelRefusalReason.ProviderRefused);

    /// <summary>The deny-all refusal for a value result.</summary>
    private static ValueResult<T, PanelRefusalReason> Denied<T>() where T : class =>
        ValueResult<T, PanelRefusalReason>.Refused(PanelRefusalReason.ProviderRefused);

    /// <summary>Configured value for a server-scoped setting; null when unset.</summary>
    private string? Setting(string key)
    {
        // A missing key stays null through the null-conditional call. Surrounding whitespace is
        // removed, so " eu " becomes "eu".
        var value = GetConfig(key)?.Trim();
        // Empty and whitespace-only values both collapse to null, so callers such as the region
        // and period settings see a single "unset" state. For example, "   " yields null.
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Build the contabo API client from the server's typed endpoint and run the operation;
    /// <paramref name="unusable"/> (the deny-all) short-circuits before any client is built, so
    /// we never reach out over HTTP.
    /// </summary>
    private Task<TResult> OnAccountAsync<TResult>(
        PanelServerConnection server,
        TResult unusable,
        Func<IContaboApi, Task<TResult>> run)
    {
        // A null endpoint means the server connection cannot form a usable endpoint, so the
        // caller's refusal value comes back as-is. The operation delegate never runs, no transport
        // client is created, no HTTP request is made, and the cancellation token is never
        // observed.
        var endpoint = ContaboEndpoint.TryCreate(server);
        // Each call builds a fresh client from a new transport client, but all of them share the
        // one _tokens cache, so a token obtained by one operation is reused by later ones on this
        // provider instance. Exceptions thrown by the operation are not caught here; they reach
        // the caller.
        return endpoint is null
            ? Task.FromResult(unusable)
            : run(new ContaboApiClient(_transport.CreateClient(), endpoint, _time, Logger, ContaboLimits.Default, _tokens));
    }
}
