// Stands in for the panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The server connection an operation runs against, as the operator set it up.</summary>
public sealed record PanelServerConnection(
    string? Hostname,
    int? Port,
    bool UseSsl,
    string? AccountId,
    string? ApiToken,
    string? Username,
    string? Password);

/// <summary>A panel service, with the reference its provider answered when it was created.</summary>
public sealed record PanelService(int ServiceId, string? ProvisioningRef);

/// <summary>A panel package.</summary>
public sealed record PanelPackage(string Name);

public sealed record PanelAccountContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelSuspendContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelTerminateContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelChangePackageContext(PanelServerConnection Server, PanelService Service, PanelPackage Package);

public sealed record PanelChangePasswordContext(PanelServerConnection Server, PanelService Service, string NewPassword);

public sealed record PanelTestConnectionContext(PanelServerConnection Server);

/// <summary>A listing of the provider's accounts, from <paramref name="Cursor"/>; null for the first page.</summary>
public sealed record PanelListAccountsContext(PanelServerConnection Server, string? Cursor);

/// <summary>The answer to an action that hands nothing back.</summary>
public sealed record PanelActionResult(PanelOperationOutcome Outcome, PanelRefusalReason? Reason)
{
    public static PanelActionResult Done() => new(PanelOperationOutcome.Done, null);

    public static PanelActionResult AlreadyDone() => new(PanelOperationOutcome.AlreadyDone, null);

    public static PanelActionResult Refused(PanelRefusalReason reason) => new(PanelOperationOutcome.Refused, reason);

    public static PanelActionResult NotFound() => new(PanelOperationOutcome.NotFound, null);

    public static PanelActionResult NotSupported() => new(PanelOperationOutcome.NotSupported, null);

    public static PanelActionResult Pending() => new(PanelOperationOutcome.Pending, null);
}
