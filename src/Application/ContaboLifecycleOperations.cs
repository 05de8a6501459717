/*
 * Carries out panel lifecycle requests against the Contabo API: ordering, terminating, rebuilding,
 * plan changes and root password resets. Most public methods parse the service's provisioning
 * reference into an instance id, read the instance through IContaboApi, and map API failures to
 * panel answers through ContaboOutcomes. Passwords and SSH keys are first saved in the shared
 * ContaboSecretStore, and only the returned secret ids go into install or reset requests.
 * Termination, and a failed order, delete a service's secrets through RemoveSecretsAsync. The
 * Suspended mark from IContaboMarks blocks rebuilds and password resets.
 */
using System.Linq;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Contabo.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Contabo.Domain;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Contabo.Application;

/// <summary>Orders, ends, rebuilds and changes Contabo instances for panel services.</summary>
internal sealed class ContaboLifecycleOperations
{
    private readonly ILogger _logger;
    /// <summary>
    /// Only read here, and only for the Suspended mark, before a rebuild or a password reset.
    /// </summary>
    private readonly IContaboMarks _marks;
    /// <summary>
    /// Holds each service's root password and SSH key under names from ContaboSecretNames; its save
    /// results carry the secret id that Contabo requests refer to.
    /// </summary>
    private readonly ContaboSecretStore _secrets;

    public ContaboLifecycleOperations(ILogger logger, IContaboMarks marks, ContaboSecretStore secrets)
    {
        _logger = logger;
        _marks = marks;
        _secrets = secrets;
    }

    /// <summary>
    /// Orders an instance for the service. An existing instance that already bears the service name is
    /// returned instead of ordering another one.
    /// </summary>
    public async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateAsync(
        IContaboApi api,
        VirtualServerCreateContext context,
        string? region,
        string? period,
        CancellationToken ct)
    {
        // Runs before any API call, so a bad name, plan, image id, region or period is refused
        // without network traffic.
        var refused = Check(context, region, period);
        if (refused is not null)
        {
            return ValueResult<VirtualServerInstance, PanelRefusalReason>.Refused(refused.Value);
        }

        // The precedence here (LocationId, then region, then the default) must stay the same as in Check,
        // or Check would validate a different region from the one that is ordered.
        var chosenRegion = context.LocationId ?? region ?? ContaboRegions.Default;
        // IsListedAsync gives null when the data-centre list cannot be read; "is not true" refuses
        // on both false and null, so a failed listing becomes LocationUnavailable rather than an
        // API failure. Only an explicit LocationId is checked against the live list.
        if (context.LocationId is not null && await IsListedAsync(api, context.LocationId, ct).ConfigureAwait(false) is not true)
        {
            return ValueResult<VirtualServerInstance, PanelRefusalReason>.Refused(PanelRefusalReason.LocationUnavailable);
        }

        // Looking up by name makes a repeated create harmless: a retry after a successful order
        // finds the instance instead of ordering a second one.
        var found = await api.FindInstancesAsync(context.Name, ct).ConfigureAwait(false);
        if (found.Failure is { } lookupFailure)
        {
            return ContaboOutcomes.Value<VirtualServerInstance>(lookupFailure);
        }

        // When several instances share the name the lowest id is chosen, so repeated calls answer
        // the same one; an empty list gives null and the order goes ahead.
        var existing = found.Value!.MinBy(instance => instance.Id);
        if (existing is not null)
        {
            _logger.LogInformation(
                "Contabo instance {InstanceId} already holds the name of service {ServiceId}; nothing is ordered.",
                existing.Id,
                context.Service.ServiceId);
            return ValueResult<VirtualServerInstance, PanelRefusalReason>.AlreadyDone(ToVirtualServer(existing));
        }

        var image = await api.GetImageAsync(context.ImageId, ct).ConfigureAwait(false);
        if (image.Failure is { } imageFailure)
        {
            // A missing image is the panel's problem (ImageUnavailable); any other image failure
            // is passed on as an API outcome.
            return imageFailure == ContaboFailure.NotFound
                ? ValueResult<VirtualServerInstance, PanelRefusalReason>.Refused(PanelRefusalReason.ImageUnavailable)
                : ContaboOutcomes.Value<VirtualServerInstance>(imageFailure);
        }

        // Secrets are saved before the order because the order can only refer to them by id.
        var installation = await InstallationAsync(api, context.Service.ServiceId, image.Value!, context.RootPassword, context.SshPublicKey, ct)
            .ConfigureAwait(false);
        if (installation.Failure is not null)
        {
            return ValueResult<VirtualServerInstance, PanelRefusalReason>.Refused(installation.Refusal);
        }

        var order = new ContaboNewInstance(
            installation.Value!,
            context.Plan.Name,
            chosenRegion,
            ContaboPeriods.Parse(period) ?? ContaboPeriods.Default,
            context.Name);

        var ordered = await api.CreateInstanceAsync(order, ct).ConfigureAwait(false);
        if (ordered.Failure is { } orderFailure)
        {
            _logger.LogWarning("Contabo refused the order for service {ServiceId} ({Failure}).", context.Service.ServiceId, orderFailure);
            // The secrets saved just above would otherwise stay behind for an instance that was
            // never created; the answer is still the mapped order failure.
            return await RemoveSecretsAsync(
                api,
                context.Service.ServiceId,
                ContaboOutcomes.Value<VirtualServerInstance>(orderFailure),
                ct).ConfigureAwait(false);
        }

        var id = ordered.Value!.Value;
        _logger.LogInformation("Contabo ordered instance {InstanceId} for service {ServiceId}.", id, context.Service.ServiceId);

        // Re-read only to pick up the addresses. If that read fails the order has still succeeded,
        // so the answer is Done with the id alone and no addresses, not a failure that would
        // prompt a second order.
        var created = await api.GetInstanceAsync(id, ct).ConfigureAwait(false);
        return created.Failure is null
            ? ValueResult<VirtualServerInstance, PanelRefusalReason>.Done(ToVirtualServer(created.Value!))
            : ValueResult<VirtualServerInstance, PanelRefusalReason>.Done(
                new VirtualServerInstance(ContaboReferences.Format(id), Ipv4: null, Ipv6: null, Ipv4Bid: null));
    }

    /// <summary>
    /// Ends the service: stops a running instance, then cancels its contract, then forgets the stored secrets.
    /// </summary>
    /// <remarks>
    /// An instance whose contract already has a cancellation date is not cancelled again; its secrets are
    /// removed and that date is answered.
    /// </remarks>
    public async Task<ValueResult<VirtualServerTermination, PanelRefusalReason>> TerminateOrScheduleAsync(
        IContaboApi api,
        PanelService service,
        CancellationToken ct)
    {
        // Built once and used for every path on which the instance turns out not to exist.
        var gone = ValueResult<VirtualServerTermination, PanelRefusalReason>.AlreadyDone(VirtualServerTermination.Removed);
        // With no parseable reference nothing was provisioned, so it counts as already removed and
        // no secrets are touched.
        if (ContaboReferences.Parse(service.ProvisioningRef) is not { } id)
        {
            return gone;
        }

        var read = await api.GetInstanceAsync(id, ct).ConfigureAwait(false);
        // NotFound here, from the stop and from the cancel all mean the instance is gone: its
        // secrets are removed and AlreadyDone with Removed is answered.
        if (read.Failure is ContaboFailure.NotFound)
        {
            return await RemoveSecretsAsync(api, service.ServiceId, gone, ct).ConfigureAwait(false);
        }

        if (read.Failure is { } readFailure)
        {
            return ContaboOutcomes.Value<VirtualServerTermination>(readFailure);
        }

        var instance = read.Value!;

        // A running instance is stopped before its contract is cancelled; a stop failure other
        // than NotFound aborts before any cancel.
        if (ContaboInstanceStatuses.IsPoweredOn(instance.Status))
        {
            var stopped = await api.PowerAsync(id, ContaboPowerAction.Stop, ct).ConfigureAwait(false);
            if (stopped.Failure is ContaboFailure.NotFound)
            {
                return await RemoveSecretsAsync(api, service.ServiceId, gone, ct).ConfigureAwait(false);
            }

            if (stopped.Failure is { } stopFailure)
            {
                return ContaboOutcomes.Value<VirtualServerTermination>(stopFailure);
            }
        }

        // Checked after the stop, so an instance that is already cancelled but still running is
        // stopped anyway.
        if (instance.CancelDate is { } already)
        {
            return await RemoveSecretsAsync(
                api,
                service.ServiceId,
                ValueResult<VirtualServerTermination, PanelRefusalReason>.AlreadyDone(RemovalOn(already)),
                ct).ConfigureAwait(false);
        }

        var cancelled = await api.CancelAsync(id, ct).ConfigureAwait(false);
        if (cancelled.Failure is ContaboFailure.NotFound)
        {
            return await RemoveSecretsAsync(api, service.ServiceId, gone, ct).ConfigureAwait(false);
        }

        if (cancelled.Failure is { } cancelFailure)
        {
            return ContaboOutcomes.Value<VirtualServerTermination>(cancelFailure);
        }

        _logger.LogInformation("Contabo cancelled the contract of instance {InstanceId}.", id);
        // Contabo's cancel answer carries the date on which the instance goes; RemovalOn turns it
        // into the start of that day at offset zero.
        return await RemoveSecretsAsync(
            api,
            service.ServiceId,
            ValueResult<VirtualServerTermination, PanelRefusalReason>.Done(RemovalOn(cancelled.Value!.CancelDate)),
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Collapses the termination result into a plain action result; anything other than Done or
    /// AlreadyDone becomes Refused with the outcome's reason, or LocationUnavailable when that
    /// reason is null.
    /// </summary>
    public async Task<PanelActionResult> TerminateAsync(IContaboApi api, PanelService service, CancellationToken ct)
    {
        var outcome = await TerminateOrScheduleAsync(api, service, ct).ConfigureAwait(false);
        return outcome.Outcome switch
        {
            PanelOperationOutcome.Done => PanelActionResult.Done(),
            PanelOperationOutcome.AlreadyDone => PanelActionResult.AlreadyDone(),
            _ => PanelActionResult.Refused(outcome.Reason ?? PanelRefusalReason.LocationUnavailable)
        };
    }

    /// <summary>Reinstalls the same instance with a new image, which returns it to its starting state.</summary>
    public async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildAsync(
        IContaboApi api,
        VirtualServerRebuildContext context,
        CancellationToken ct)
    {
        // Unlike termination, a missing reference here is answered as NotFound, since there is
        // nothing to rebuild.
        if (ContaboReferences.Parse(context.Service.ProvisioningRef) is not { } id)
        {
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.NotFound();
        }

        var read = await api.GetInstanceAsync(id, ct).ConfigureAwait(false);
        if (read.Failure is { } failure)
        {
            return ContaboOutcomes.Value<VirtualServerRootPassword>(failure);
        }

        // The mark is checked only after a successful read, so a missing instance reports its read
        // failure first.
        if (await _marks.IsSetAsync(id, ContaboMark.Suspended, ct).ConfigureAwait(false))
        {
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(PanelRefusalReason.SuspendedElsewhere);
        }

        // The image id's format is checked before the set-up check and before any image fetch, so
        // a malformed id costs no further API call.
        if (!ContaboImageIds.IsWellFormed(context.ImageId))
        {
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(PanelRefusalReason.ImageUnavailable);
        }

        // Throws instead of returning a result, so an instance still being set up reaches the
        // caller as a ContaboApiException.
        RequireNotBeingSetUp(read.Value!);

        var image = await api.GetImageAsync(context.ImageId, ct).ConfigureAwait(false);
        if (image.Failure is { } imageFailure)
        {
            return imageFailure == ContaboFailure.NotFound
                ? ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(PanelRefusalReason.ImageUnavailable)
                : ContaboOutcomes.Value<VirtualServerRootPassword>(imageFailure);
        }

        var installation = await InstallationAsync(api, context.Service.ServiceId, image.Value!, context.RootPassword, context.SshPublicKey, ct)
            .ConfigureAwait(false);
        if (installation.Failure is not null)
        {
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(installation.Refusal);
        }

        // Reinstalls under the same instance id with the freshly saved secret ids.
        var reinstalled = await api.ReinstallAsync(id, installation.Value!, ct).ConfigureAwait(false);
        if (reinstalled.Failure is { } reinstallFailure)
        {
            return ContaboOutcomes.Value<VirtualServerRootPassword>(reinstallFailure);
        }

        _logger.LogInformation("Contabo is reinstalling instance {InstanceId}.", id);
        // The result carries no password text; only the secret id was sent to Contabo.
        return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Done(new VirtualServerRootPassword(null));
    }

    /// <summary>A change to a plan other than the instance's current product is not supported.</summary>
    public async Task<PanelActionResult> ChangePlanAsync(
        IContaboApi api,
        PanelChangePackageContext context,
        CancellationToken ct)
    {
        if (ContaboReferences.Parse(context.Service.ProvisioningRef) is not { } id)
        {
            return PanelActionResult.NotFound();
        }

        var read = await api.GetInstanceAsync(id, ct).ConfigureAwait(false);
        if (read.Failure is { } failure)
        {
            return ContaboOutcomes.Action(failure);
        }

        // Ordinal and case-sensitive: a current product of "V45" against a package named "v45"
        // counts as different and gives NotSupported. No API change is ever made; an equal name
        // gives AlreadyDone.
        return string.Equals(read.Value!.ProductId, context.Package.Name, StringComparison.Ordinal)
            ? PanelActionResult.AlreadyDone()
            : PanelActionResult.NotSupported();
    }

    /// <summary>
    /// Stores the new root password as a secret and asks Contabo to reset the instance's password with it.
    /// </summary>
    public async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(
        IContaboApi api,
        PanelChangePasswordContext context,
        CancellationToken ct)
    {
        if (ContaboReferences.Parse(context.Service.ProvisioningRef) is not { } id)
        {
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.NotFound();
        }

        var read = await api.GetInstanceAsync(id, ct).ConfigureAwait(false);
        if (read.Failure is { } failure)
        {
            return ContaboOutcomes.Value<VirtualServerRootPassword>(failure);
        }

        if (await _marks.IsSetAsync(id, ContaboMark.Suspended, ct).ConfigureAwait(false))
        {
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(PanelRefusalReason.SuspendedElsewhere);
        }

        RequireNotBeingSetUp(read.Value!);

        // Saved under the same per-service name that InstallationAsync uses at create and rebuild.
        var stored = await _secrets.SaveAsync(
                api,
                ContaboSecretNames.RootPassword(context.Service.ServiceId),
                ContaboSecretKind.Password,
                context.NewPassword,
                ct).ConfigureAwait(false);
        if (stored.Failure is { } storeFailure)
        {
            // A Rejected store answer becomes WeakPassword; other failures go through
            // ContaboErrors.ToRefusal.
            return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Refused(PasswordRefusal(storeFailure));
        }

        // Contabo receives the id of the stored secret, not the password itself.
        var reset = await api.ResetPasswordAsync(id, stored.Value!.Value, ct).ConfigureAwait(false);
        if (reset.Failure is { } resetFailure)
        {
            return ContaboOutcomes.Value<VirtualServerRootPassword>(resetFailure);
        }

        _logger.LogInformation("Contabo is resetting the root password of instance {InstanceId}.", id);
        return ValueResult<VirtualServerRootPassword, PanelRefusalReason>.Done(new VirtualServerRootPassword(null));
    }

    /// <summary>
    /// The checks run in a fixed order and the first one that fails decides the reason: a bad name
    /// together with an unknown plan reports NameInvalid.
    /// </summary>
    private static PanelRefusalReason? Check(VirtualServerCreateContext context, string? region, string? period)
    {
        if (!ContaboNames.IsValid(context.Name))
        {
            return PanelRefusalReason.NameInvalid;
        }

        if (!ContaboPlans.IsKnown(context.Plan.Name))
        {
            return PanelRefusalReason.PlanRejected;
        }

        if (!ContaboImageIds.IsWellFormed(context.ImageId))
        {
            return PanelRefusalReason.ImageUnavailable;
        }

        // Uses the same precedence as CreateAsync, LocationId then region then the default. An
        // unknown region and an unparseable period both give LocationUnavailable.
        return ContaboRegions.IsKnown(context.LocationId ?? region ?? ContaboRegions.Default) && ContaboPeriods.Parse(period) is not null
            ? null
            : PanelRefusalReason.LocationUnavailable;
    }

    /// <summary>
    /// Shared by password resets and installation, so a password the store rejects is reported as
    /// weak in both.
    /// </summary>
    private static PanelRefusalReason PasswordRefusal(ContaboFailure failure) => failure switch
    {
        ContaboFailure.Rejected => PanelRefusalReason.WeakPassword,
        _ => ContaboErrors.ToRefusal(failure)
    };

    /// <summary>Throws when the instance is still being set up, so it is not changed meanwhile.</summary>
    private static void RequireNotBeingSetUp(ContaboInstance instance)
    {
        if (ContaboInstanceStatuses.IsBeingSetUp(instance.Status))
        {
            // Raised with the Unsettled kind, so callers can tell a wait-and-retry case from other
            // API failures.
            throw new ContaboApiException(ContaboApiFailureKind.Unsettled, "the instance is still being set up");
        }
    }

    /// <summary>
    /// Ipv4Bid is always null in the answers built here.
    /// </summary>
    private static VirtualServerInstance ToVirtualServer(ContaboInstance instance) =>
        new(ContaboReferences.Format(instance.Id), instance.Ipv4, instance.Ipv6, Ipv4Bid: null);

    /// <summary>
    /// Answers true or false when the list was read and null when it was not, so callers can tell
    /// "not listed" from "could not tell".
    /// </summary>
    private static async Task<bool?> IsListedAsync(IContaboApi api, string locationId, CancellationToken ct)
    {
        var centres = await api.ListDataCentersAsync(ct).ConfigureAwait(false);
        return centres.Failure is not null
            ? null
            : ContaboReadOperations.Locations(centres.Value!).Any(location =>
                string.Equals(location.Id, locationId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Saves the root password and, when given, the SSH key, and builds what the instance is set up with.
    /// </summary>
    private async Task<ContaboPrepared> InstallationAsync(
        IContaboApi api,
        int serviceId,
        ContaboImage image,
        string rootPassword,
        string? sshPublicKey,
        CancellationToken ct)
    {
        // The password is saved first; if that fails, no SSH key is saved and the refusal comes
        // from PasswordRefusal.
        var password = await _secrets.SaveAsync(
                api,
                ContaboSecretNames.RootPassword(serviceId),
                ContaboSecretKind.Password,
                rootPassword,
                ct).ConfigureAwait(false);
        if (password.Failure is { } failure)
        {
            return ContaboPrepared.Refuse(PasswordRefusal(failure));
        }

        long? key = null;
        // A null, empty or whitespace-only key is treated as absent, and the installation is built
        // without a key id.
        if (!string.IsNullOrWhiteSpace(sshPublicKey))
        {
            var stored = await _secrets.SaveAsync(
                    api,
                    ContaboSecretNames.SshKey(serviceId),
                    ContaboSecretKind.Ssh,
                    sshPublicKey,
                    ct).ConfigureAwait(false);
            if (stored.Failure is { } keyFailure)
            {
                return ContaboPrepared.Refuse(ContaboErrors.ToRefusal(keyFailure));
            }

            key = stored.Value!.Value;
        }

        // The login user is chosen from the image's OS type, not taken from the request.
        return ContaboPrepared.Ready(new ContaboInstallation(
            image.Id,
            password.Value!.Value,
            key,
            ContaboDefaultUsers.For(image.OsType)));
    }

    /// <summary>
    /// Removes the secrets stored for the service and returns the given answer. A refusal to remove is
    /// logged, not raised.
    /// </summary>
    private async Task<T> RemoveSecretsAsync<T>(
        IContaboApi api,
        int serviceId,
        T answer,
        CancellationToken ct)
    {
        // Deletes every secret stored for the service, not only the ones saved in this call.
        var removing = await _secrets.DeleteAllAsync(api, serviceId, ct).ConfigureAwait(false);
        // A failed delete is only logged; the caller's answer is returned unchanged, so a
        // termination still reports success.
        if (removing.Failure is { } failure)
        {
            _logger.LogWarning("Contabo refused to remove the stored secrets of service {ServiceId} ({Failure}).", serviceId, failure);
        }

        return answer;
    }

    /// <summary>Contabo answers a removal date as a date alone, so the cutoff is taken at the start of it.</summary>
    private static VirtualServerTermination RemovalOn(DateOnly date) =>
        new(new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero));
}
