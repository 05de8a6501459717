namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Configuration;

/// <summary>
/// Header names and formats in one place, because a typo would not fail
/// loudly but would quietly stop request tracing working.
/// </summary>
internal static class ContaboHeaders
{
    /// <summary>Sent with requests to identify them.</summary>
    public const string RequestId = "x-request-id";

    /// <summary>GUIDs are sent with the dash character ("D"), as in
    /// 8970f0bc-38c8-41ff-80b9-584e3899ba24.</summary>
    public const string RequestIdFormat = "D";
}
