// Stands in for the panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>How an operation ended.</summary>
public enum PanelOperationOutcome
{
    Done = 1,
    AlreadyDone,
    Refused,
    NotFound,
    NotSupported,
    Pending,
}

/// <summary>Why a provider refused an operation.</summary>
public enum PanelRefusalReason
{
    ProviderRefused = 1,
    UnreachablePanel,
    PaymentRequired,
    NameInvalid,
    PlanRejected,
    ImageUnavailable,
    LocationUnavailable,
    SuspendedElsewhere,
    WeakPassword,
    NotApplicable,
    Busy,
}

/// <summary>What a test of a server connection found.</summary>
public enum PanelConnectionOutcome
{
    Connected = 1,
    CredentialsRejected,
    ProviderRefused,
}

/// <summary>The power state a service page shows.</summary>
public enum VirtualServerPowerState
{
    On = 1,
    Off,
    Suspended,
    Provisioning,
}
