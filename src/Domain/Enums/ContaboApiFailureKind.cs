namespace Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;

/// <summary>
/// Why a call failed to reach the API or to get a usable answer, as opposed to
/// <see cref="ContaboFailure"/>, which the API reports as data.
/// </summary>
public enum ContaboApiFailureKind
{
    /// <summary>
    /// An answer the plugin cannot account for. Numbering starts at 1, so
    /// default(ContaboApiFailureKind) is no kind at all.
    /// </summary>
    Unexpected = 1,

    /// <summary>The API asked for fewer calls (HTTP 429).</summary>
    RateLimited,

    /// <summary>Anything the API calls a server error.</summary>
    ServerError,

    /// <summary>No answer was reached: DNS, a refused connection, TLS.</summary>
    Unreachable,

    /// <summary>
    /// Unlike Unreachable, a timed-out change may have been sent; see Unsettled.
    /// </summary>
    TimedOut,

    /// <summary>On a change, means the request was sent but it is not known whether it applied.</summary>
    Unsettled
}
