using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// Reading Contabo's error body into the vocabulary this plugin already speaks.
/// </summary>
public static class ContaboErrors
{
    /// <summary>
    /// What a request could not be.
    /// </summary>
    /// <param name="httpStatus">The platform's answer.</param>
    /// <param name="bodyStatus">Its body's own <c>status</c>, or <c>null</c> when it had none.</param>
    /// <returns>The failure; <c>null</c> when neither answer says one.</returns>
    public static ContaboFailure? Classify(HttpStatusCode httpStatus, int? bodyStatus)
    {
        // Only a body whose own status repeats the HTTP status is classified. A missing body
        // status is null, which never equals an int, so a 404 with no body status is not read as
        // NotFound here.
        if (bodyStatus == (int)httpStatus)
        {
            // Only these five statuses name a failure. Others, such as 429 or any 5xx, fall to
            // null and are left for KindOf.
            return httpStatus switch
            {
                HttpStatusCode.NotFound => ContaboFailure.NotFound,
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => ContaboFailure.AccessDenied,
                HttpStatusCode.PaymentRequired => ContaboFailure.PaymentRequired,
                HttpStatusCode.BadRequest => ContaboFailure.Rejected,
                _ => null,
            };
        }

        // This also covers a body status that disagrees with the HTTP one.
        return null;
    }

    /// <summary>Its meaning in the panel's own words.</summary>
    public static PanelRefusalReason ToRefusal(ContaboFailure failure) => failure switch
    {
        ContaboFailure.AccessDenied => PanelRefusalReason.UnreachablePanel,
        ContaboFailure.PaymentRequired => PanelRefusalReason.PaymentRequired,
        ContaboFailure.Rejected => PanelRefusalReason.ProviderRefused,
        _ => throw new ContaboApiException(
            ContaboApiFailureKind.Unexpected,
            "the platform answered that a resource is missing where it was just read"),
    };

    /// <summary>
    /// What a reply of that status means on its own - used for a body too poor to say.
    /// </summary>
    public static ContaboApiFailureKind KindOf(HttpStatusCode httpStatus) => httpStatus switch
    {
        HttpStatusCode.TooManyRequests => ContaboApiFailureKind.RateLimited,
        >= HttpStatusCode.InternalServerError => ContaboApiFailureKind.ServerError,
        _ => ContaboApiFailureKind.Unexpected,
    };
}
