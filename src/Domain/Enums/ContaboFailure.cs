namespace Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;

/// <summary>
/// The part of a failed call that a caller may branch on. Everything not listed here is
/// reported as the message the API itself wrote.
/// </summary>
public enum ContaboFailure
{
    /// <summary>
    /// Starts at 1, so default(ContaboFailure) names no failure.
    /// </summary>
    NotFound = 1,

    AccessDenied,

    PaymentRequired,

    Rejected
}
