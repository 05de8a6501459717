namespace Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;

/// <summary>
/// An instance's lifecycle, independent of how the API names it.
/// </summary>
public enum ContaboInstanceStatus
{
    /// <summary>Being created.</summary>
    Provisioning = 1,

    /// <summary>No OS has been installed yet.</summary>
    Uninstalled,

    Running,

    Stopped,

    Error,

    Installing,

    /// <summary>
    /// A status of its own, not the catch-all for unlisted API values, which is Other.
    /// </summary>
    Unknown,

    ManualProvisioning,

    ProductNotAvailable,

    VerificationRequired,

    Rescue,

    PendingPayment,

    /// <summary>Any value the API does not list, kept rather than dropped.</summary>
    Other,

    ResetPassword
}
