// Stands in for the panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Results;

/// <summary>The answer to an operation that hands back a value when it is done.</summary>
public sealed record ValueResult<T, TReason>(PanelOperationOutcome Outcome, TReason? Reason, T? Value)
    where T : class
    where TReason : struct
{
    public static ValueResult<T, TReason> Done(T value) => new(PanelOperationOutcome.Done, null, value);

    public static ValueResult<T, TReason> AlreadyDone(T value) => new(PanelOperationOutcome.AlreadyDone, null, value);

    public static ValueResult<T, TReason> Refused(TReason reason) => new(PanelOperationOutcome.Refused, reason, null);

    public static ValueResult<T, TReason> NotFound() => new(PanelOperationOutcome.NotFound, null, null);
}

/// <summary>What a test of a server connection found.</summary>
public sealed record PanelConnectionTestResult(PanelConnectionOutcome Outcome)
{
    public static PanelConnectionTestResult Connected() => new(PanelConnectionOutcome.Connected);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(outcome);
}

/// <summary>One account the provider holds, as the panel would take it over.</summary>
public sealed record PanelAccount(
    string ProvisioningRef,
    string? Name,
    string? Plan,
    string? Location,
    string? Ipv4,
    string? Ipv6,
    VirtualServerPowerState? PowerState);

/// <summary>A page of the provider's accounts, and the cursor of the next one; null after the last.</summary>
public sealed record PanelAccountListResult(
    PanelOperationOutcome Outcome,
    PanelRefusalReason? Reason,
    IReadOnlyList<PanelAccount> Accounts,
    string? NextCursor)
{
    public static PanelAccountListResult Done(IReadOnlyList<PanelAccount> accounts, string? nextCursor) =>
        new(PanelOperationOutcome.Done, null, accounts, nextCursor);

    public static PanelAccountListResult Refused(PanelRefusalReason reason) =>
        new(PanelOperationOutcome.Refused, reason, [], null);
}
