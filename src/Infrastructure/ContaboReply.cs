using System.Net;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure;

/// <summary>
/// What the platform answered, as it is.
/// </summary>
/// <param name="Status">The HTTP status code.</param>
/// <param name="Text">The body, as text.</param>
internal sealed record ContaboReply(HttpStatusCode Status, string Text)
{
    /// <summary>
    /// Names the status and hides the body.
    /// </summary>
    public override string ToString()
        => $"ContaboReply {{ Status = {(int)Status}, Text = *** }}";
}
