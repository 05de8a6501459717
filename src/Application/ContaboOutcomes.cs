using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.Contabo.Domain;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Contabo.Application;

// The place where a Contabo failure becomes an answer the host can tell apart.

internal static class ContaboOutcomes
{
    /// <summary>Turns a Contabo failure into a result an action hands the host.</summary>
    public static PanelActionResult Action (ContaboFailure failure)
    {
        // NotFound stays a NotFound so the host sees a missing instance rather than a refusal.
        // Every other failure becomes a refusal reason.
        return failure == ContaboFailure.NotFound
            ? PanelActionResult.NotFound()
            : PanelActionResult.Refused (ContaboErrors.ToRefusal (failure));
    }

    /// <summary>Turns a Contabo failure into a result a query hands the host.</summary>
    public static ValueResult<T, PanelRefusalReason> Value<T> (ContaboFailure failure)
        where T : class
    {
        // Same split as Action, for queries, so actions and queries report a missing instance
        // alike.
        return failure == ContaboFailure.NotFound
            ? ValueResult<T, PanelRefusalReason>.NotFound()
            : ValueResult<T, PanelRefusalReason>.Refused (ContaboErrors.ToRefusal (failure));
    }
}
