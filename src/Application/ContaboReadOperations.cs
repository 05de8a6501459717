using System.Globalization;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Contabo.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Contabo.Domain;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Contabo.Application;

/// <summary>Answers what the panel reads: catalogs, usage, the connection test and the account listing.</summary>
internal sealed class ContaboReadOperations(TimeProvider time, IContaboMarks marks)
{
    /// <summary>
    /// How long the image catalog is kept. It is Contabo's public catalog, the same for every account, so it
    /// is read again only after this.
    /// </summary>
    private static readonly TimeSpan CatalogLifetime = TimeSpan.FromMinutes(10);

    private (IReadOnlyList<VirtualServerImage> Images, DateTimeOffset ReadAt)? _catalog;

    /// <summary>There is no console route in Contabo's API, so a session is refused.</summary>
    public static ValueResult<VirtualServerConsole, PanelRefusalReason> Console() =>
        ValueResult<VirtualServerConsole, PanelRefusalReason>.Refused(PanelRefusalReason.NotApplicable);

    /// <summary>The fixed plan table.</summary>
    public static ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason> Plans() =>
        ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>.Done(ContaboPlans.All);

    /// <summary>The regions the plugin offers, in its order, that have a data centre hosting servers.</summary>
    public static IReadOnlyList<VirtualServerLocation> Locations(IReadOnlyList<ContaboDataCenter> centres) =>
        ContaboRegions.All
            .Select(slug => centres.FirstOrDefault(centre =>
                centre.HostsServers && string.Equals(centre.RegionSlug, slug, StringComparison.Ordinal)))
            .OfType<ContaboDataCenter>()
            .Select(centre => new VirtualServerLocation(centre.RegionSlug, centre.RegionName))
            .ToArray();

    public async Task<ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>> ListLocationsAsync(
        IContaboApi api,
        CancellationToken ct)
    {
        var centres = await api.ListDataCentersAsync(ct).ConfigureAwait(false);
        return centres.Failure is { } failure
            ? ContaboOutcomes.Value<IReadOnlyList<VirtualServerLocation>>(failure)
            : ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>.Done(Locations(centres.Value));
    }

    /// <summary>Contabo's image catalog, kept for <see cref="CatalogLifetime"/>.</summary>
    public async Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        IContaboApi api,
        CancellationToken ct)
    {
        var now = time.GetUtcNow();
        if (_catalog is { } kept && now - kept.ReadAt < CatalogLifetime)
        {
            return ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>.Done(kept.Images);
        }

        var images = await api.ListImagesAsync(ct).ConfigureAwait(false);
        if (images.Failure is { } failure)
        {
            return ContaboOutcomes.Value<IReadOnlyList<VirtualServerImage>>(failure);
        }

        IReadOnlyList<VirtualServerImage> catalog =
            [.. images.Value.Select(image => new VirtualServerImage(image.Id, image.Name, image.OsType))];
        _catalog = (catalog, now);
        return ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>.Done(catalog);
    }

    /// <summary>The instance's power state, with the suspension mark, and its sizes as Contabo reports them.</summary>
    public async Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> UsageAsync(
        IContaboApi api,
        PanelService service,
        CancellationToken ct)
    {
        if (ContaboReferences.Parse(service.ProvisioningRef) is not { } id)
        {
            return ValueResult<VirtualServerUsage, PanelRefusalReason>.NotFound();
        }

        var read = await api.GetInstanceAsync(id, ct).ConfigureAwait(false);
        if (read.Failure is { } failure)
        {
            return ContaboOutcomes.Value<VirtualServerUsage>(failure);
        }

        var instance = read.Value;
        return ValueResult<VirtualServerUsage, PanelRefusalReason>.Done(new VirtualServerUsage(
            await PowerStateAsync(instance, ct).ConfigureAwait(false),
            instance.CpuCores,
            instance.MemoryBytes,
            instance.DiskBytes,
            time.GetUtcNow()));
    }

    /// <summary>One authenticated read; a refused sign-in is told apart from any other failure.</summary>
    public static async Task<PanelConnectionTestResult> TestConnectionAsync(IContaboApi api, CancellationToken ct)
    {
        var read = await api.ListInstancesAsync(1, 1, ct).ConfigureAwait(false);
        return read.Failure switch
        {
            null => PanelConnectionTestResult.Connected(),
            ContaboFailure.AccessDenied => PanelConnectionTestResult.Failed(PanelConnectionOutcome.CredentialsRejected),
            _ => PanelConnectionTestResult.Failed(PanelConnectionOutcome.ProviderRefused),
        };
    }

    /// <summary>
    /// One page of the account's instances as panel accounts. The cursor is the page number; none is the first.
    /// </summary>
    public async Task<PanelAccountListResult> ListServersAsync(IContaboApi api, string? cursor, CancellationToken ct)
    {
        var page = 1;
        if (cursor is not null
            && (!int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out page) || page < 1))
        {
            return PanelAccountListResult.Refused(PanelRefusalReason.NotApplicable);
        }

        var read = await api.ListInstancesAsync(page, ContaboQuery.ListingPageSize, ct).ConfigureAwait(false);
        if (read.Failure is { } failure)
        {
            return PanelAccountListResult.Refused(ContaboErrors.ToRefusal(failure));
        }

        List<PanelAccount> accounts = [];
        foreach (var instance in read.Value.Items)
        {
            accounts.Add(new PanelAccount(
                ContaboReferences.Format(instance.Id),
                instance.DisplayName,
                instance.ProductId,
                instance.Region,
                instance.Ipv4,
                instance.Ipv6,
                await PowerStateAsync(instance, ct).ConfigureAwait(false)));
        }

        return PanelAccountListResult.Done(
            accounts,
            read.Value.HasNext ? (page + 1).ToString(CultureInfo.InvariantCulture) : null);
    }

    private async Task<VirtualServerPowerState?> PowerStateAsync(ContaboInstance instance, CancellationToken ct) =>
        ContaboInstanceStatuses.ToPowerState(
            instance.Status,
            await marks.IsSetAsync(instance.Id, ContaboMark.Suspended, ct).ConfigureAwait(false));
}
