/*
 * Carries out start, stop, reboot, suspend and unsuspend on a Contabo instance named by a
 * service's provisioning reference. Each public method parses the reference, reads the instance,
 * and turns a failed read into a host result before it checks anything else. Suspension is kept as
 * a mark in the marks store, not as a Contabo state. Start and reboot refuse while that mark is
 * set, and suspend and unsuspend set and clear it. Start and stop go through SwitchAsync, which
 * sends the power call and then polls until Contabo shows the new status.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Contabo.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Contabo.Domain;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Contabo.Application;

// The five things a running service is asked to do, and nothing else. Each one looks
// at the instance before it acts, and each one names why it would not — the host shows
// that, it does not guess at it.

internal sealed class ContaboPowerOperations(
    ILogger logger,
    IContaboMarks marks,
    ContaboStateWait wait)
{
    /// <summary>Starts a stopped instance and waits for Contabo to confirm it.</summary>
    public async Task<PanelActionResult> StartAsync (
        IContaboApi api,
        PanelService service,
        CancellationToken ct)
    {
        // A reference that does not parse answers NotFound, the same as an instance Contabo does
        // not have.
        var reference = ContaboReferences.Parse (service.ProvisioningRef);
        if (!reference.HasValue)
        {
            return PanelActionResult.NotFound();
        }

        var read = await api.GetInstanceAsync (reference.Value, ct);
        if (read.Failure is { } readFailure)
        {
            return ContaboOutcomes.Action (readFailure);
        }

        // The suspension mark is checked only after a successful read, so a missing instance
        // reports its own failure first.
        if (await marks.IsSetAsync (reference.Value, ContaboMark.Suspended, ct))
        {
            return PanelActionResult.Refused (PanelRefusalReason.NotApplicable);
        }

        // Any powered-on status counts as already started, not only Running.
        if (ContaboInstanceStatuses.IsPoweredOn (read.Value.Status))
        {
            return PanelActionResult.AlreadyDone();
        }

        // Only Stopped may be switched on. A status in between, such as one still changing, throws
        // an Unsettled exception instead of returning a result.
        RequireSettled (read.Value.Status, ContaboInstanceStatus.Stopped);
        return await SwitchAsync (api, reference.Value, ContaboPowerAction.Start, ct);
    }

    /// <summary>Stops a running instance and waits for Contabo to confirm it.</summary>
    public async Task<PanelActionResult> StopAsync (
        IContaboApi api,
        PanelService service,
        CancellationToken ct)
    {
        var reference = ContaboReferences.Parse (service.ProvisioningRef);
        if (!reference.HasValue)
        {
            return PanelActionResult.NotFound();
        }

        var read = await api.GetInstanceAsync (reference.Value, ct);
        if (read.Failure is { } readFailure)
        {
            return ContaboOutcomes.Action (readFailure);
        }

        return await StopReadAsync (api, read.Value, ct);
    }

    /// <summary>Asks Contabo to reboot a running instance.</summary>
    public async Task<PanelActionResult> RebootAsync (
        IContaboApi api,
        PanelService service,
        CancellationToken ct)
    {
        var reference = ContaboReferences.Parse (service.ProvisioningRef);
        if (!reference.HasValue)
        {
            return PanelActionResult.NotFound();
        }

        var read = await api.GetInstanceAsync (reference.Value, ct);
        if (read.Failure is { } readFailure)
        {
            return ContaboOutcomes.Action (readFailure);
        }

        if (await marks.IsSetAsync (reference.Value, ContaboMark.Suspended, ct))
        {
            return PanelActionResult.Refused (PanelRefusalReason.NotApplicable);
        }

        // A stopped instance is refused as Busy rather than started.
        if (read.Value.Status == ContaboInstanceStatus.Stopped)
        {
            return PanelActionResult.Refused (PanelRefusalReason.Busy);
        }

        // Other statuses that are not powered on throw Unsettled, the same as in start.
        RequirePoweredOn (read.Value.Status);

        // Reboot does not wait for a new status, so Done here only means Contabo accepted the
        // restart request.
        if (await api.PowerAsync (reference.Value, ContaboPowerAction.Restart, ct) is { Failure: { } failure })
        {
            return ContaboOutcomes.Action (failure);
        }

        return PanelActionResult.Done();
    }

    /// <summary>Stops a customer's instance and keeps it stopped afterwards.</summary>
    public async Task<PanelActionResult> SuspendAsync (
        IContaboApi api,
        PanelService service,
        CancellationToken ct)
    {
        var reference = ContaboReferences.Parse (service.ProvisioningRef);
        if (!reference.HasValue)
        {
            return PanelActionResult.NotFound();
        }

        var read = await api.GetInstanceAsync (reference.Value, ct);
        if (read.Failure is { } readFailure)
        {
            return ContaboOutcomes.Action (readFailure);
        }

        // The earlier mark is read before it is overwritten, so that a repeated suspend can answer
        // AlreadyDone.
        var wasSuspended = await marks.IsSetAsync (reference.Value, ContaboMark.Suspended, ct);
        // The mark is set before the stop is sent, so the suspension holds even if the stop fails
        // or is still pending.
        await marks.SetAsync (reference.Value, ContaboMark.Suspended, true, ct);

        var stopped = await StopReadAsync (api, read.Value, ct);
        // Any outcome other than Done, such as Pending or a refusal, is returned unchanged while
        // the mark stays set.
        if (stopped.Outcome != PanelOperationOutcome.Done)
        {
            return stopped;
        }

        return wasSuspended ? PanelActionResult.AlreadyDone() : PanelActionResult.Done();
    }

    /// <summary>Lays back what a suspension held; an instance the customer stopped is not started.</summary>
    public async Task<PanelActionResult> UnsuspendAsync (
        IContaboApi api,
        PanelService service,
        CancellationToken ct)
    {
        var reference = ContaboReferences.Parse (service.ProvisioningRef);
        if (!reference.HasValue)
        {
            return PanelActionResult.NotFound();
        }

        // The instance is read only to prove it exists. Its status is not used, and nothing is
        // restarted.
        if ((await api.GetInstanceAsync (reference.Value, ct)).Failure is { } readFailure)
        {
            return ContaboOutcomes.Action (readFailure);
        }

        // Without the mark there is nothing to lay back, so the call counts as already done.
        if (!await marks.IsSetAsync (reference.Value, ContaboMark.Suspended, ct))
        {
            return PanelActionResult.AlreadyDone();
        }

        // Only what this plugin put there is taken off it — host-managed state does not move.
        await marks.SetAsync (reference.Value, ContaboMark.Suspended, false, ct);
        return PanelActionResult.Done();
    }

    /// <summary>
    /// Compares with the expected status exactly. A null status never matches, so it throws.
    /// </summary>
    private static void RequireSettled (ContaboInstanceStatus? status, ContaboInstanceStatus expected)
    {
        if (status != expected)
        {
            throw new ContaboApiException (
                ContaboApiFailureKind.Unsettled,
                "the instance is not in a state its power can be switched from yet");
        }
    }

    /// <summary>
    /// Whether a null status counts as powered on is decided by ContaboInstanceStatuses.
    /// </summary>
    private static void RequirePoweredOn (ContaboInstanceStatus? status)
    {
        if (!ContaboInstanceStatuses.IsPoweredOn (status))
        {
            throw new ContaboApiException (
                ContaboApiFailureKind.Unsettled,
                "the instance is not in a state its power can be switched from yet");
        }
    }

    /// <summary>Switches a powered-on instance off and waits for the change to show.</summary>
    private async Task<PanelActionResult> StopReadAsync (
        IContaboApi api,
        ContaboInstance instance,
        CancellationToken ct)
    {
        // Stopping an instance that is already stopped sends nothing.
        if (instance.Status == ContaboInstanceStatus.Stopped)
        {
            return PanelActionResult.AlreadyDone();
        }

        // Statuses that are neither stopped nor powered on throw Unsettled before any power call
        // is made.
        RequirePoweredOn (instance.Status);
        return await SwitchAsync (api, instance.Id, ContaboPowerAction.Stop, ct);
    }

    private async Task<PanelActionResult> SwitchAsync (
        IContaboApi api,
        long id,
        ContaboPowerAction action,
        CancellationToken ct)
    {
        if (await api.PowerAsync (id, action, ct) is { Failure: { } failure })
        {
            return ContaboOutcomes.Action (failure);
        }

        // Stop and any action other than Start are confirmed by Stopped. Start is confirmed by
        // Running.
        var wanted = action == ContaboPowerAction.Start
            ? ContaboInstanceStatus.Running
            : ContaboInstanceStatus.Stopped;
        // The wait looks only at status. A false result means the status did not show within the
        // wait, not that the call failed.
        if (await wait.UntilAsync (api, id, instance => instance.Status == wanted, ct))
        {
            return PanelActionResult.Done();
        }

        logger.LogInformation (
            "Contabo instance {InstanceId} has not shown the {Action} yet; the host will repeat the call.",
            id,
            action);
        // Pending lets the host repeat the call. The repeat reads the instance again and answers
        // AlreadyDone once the change shows.
        return PanelActionResult.Pending();
    }
}
