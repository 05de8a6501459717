using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// Reads Contabo's fourteen machine statuses and answers what a panel needs them to mean.
/// </summary>
public static class ContaboInstanceStatuses
{
    /// <summary>The word an instance carries, or nothing when the reply holds a word no table names.</summary>
    public static ContaboInstanceStatus? Parse(string? word) => word switch
    {
        "provisioning" => ContaboInstanceStatus.Provisioning,
        "uninstalled" => ContaboInstanceStatus.Uninstalled,
        "running" => ContaboInstanceStatus.Running,
        "stopped" => ContaboInstanceStatus.Stopped,
        "error" => ContaboInstanceStatus.Error,
        "installing" => ContaboInstanceStatus.Installing,
        "unknown" => ContaboInstanceStatus.Unknown,
        "manual_provisioning" => ContaboInstanceStatus.ManualProvisioning,
        "product_not_available" => ContaboInstanceStatus.ProductNotAvailable,
        "verification_required" => ContaboInstanceStatus.VerificationRequired,
        "rescue" => ContaboInstanceStatus.Rescue,
        "pending_payment" => ContaboInstanceStatus.PendingPayment,
        "other" => ContaboInstanceStatus.Other,
        "reset_password" => ContaboInstanceStatus.ResetPassword,
        _ => null,
    };

    /// <summary>
    /// Whether the instance draws power. Rescue counts, since the instance runs in that mode too.
    /// </summary>
    public static bool IsPoweredOn(ContaboInstanceStatus? status) =>
        status is ContaboInstanceStatus.Running or ContaboInstanceStatus.Rescue;

    /// <summary>Whether an operating system has not finished writing onto the instance yet.</summary>
    public static bool IsBeingSetUp(ContaboInstanceStatus? status) =>
        status is ContaboInstanceStatus.Provisioning or ContaboInstanceStatus.Installing
            or ContaboInstanceStatus.ManualProvisioning or ContaboInstanceStatus.ResetPassword;

    /// <summary>
    /// The slice a service page shows, or nothing when the status maps to none of them.
    /// <paramref name="suspended"/> is the panel's own mark, for an instance stopped on suspension.
    /// </summary>
    public static VirtualServerPowerState? ToPowerState(ContaboInstanceStatus? status, bool suspended)
    {
        // Suspension is checked first because a suspended stopped instance would otherwise end up
        // as Off below. The mark changes only Stopped, so a suspended instance that is running
        // still shows On.
        if (suspended && status == ContaboInstanceStatus.Stopped)
        {
            return VirtualServerPowerState.Suspended;
        }
        // Rescue reads as On here. The powered and setup sets share no status, so these two checks
        // can swap without changing any answer.
        if (IsPoweredOn(status))
        {
            return VirtualServerPowerState.On;
        }
        if (IsBeingSetUp(status))
        {
            return VirtualServerPowerState.Provisioning;
        }
        // Error, Uninstalled, Unknown, PendingPayment, the other remaining statuses and a null
        // status all give no slice.
        return status == ContaboInstanceStatus.Stopped ? VirtualServerPowerState.Off : null;
    }
}
