using System;
using System.Net.Http.Headers;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure;

/// <summary>
/// OAuth2 access token issued for the Contabo API,
/// <br/>
/// together with the time until which it may be used.
/// </summary>
/// <remarks>
/// <para>
/// <c>ToString</c> must redact the bearer value so that the token does not reach logs.
/// </para>
/// </remarks>
internal sealed class ContaboAccessToken
{
    private const string BearerScheme = "Bearer";

    private readonly string _value;

    public ContaboAccessToken(string value, DateTimeOffset usableUntil)
    {
        _value = value;
        UsableUntil = usableUntil;
    }

    public DateTimeOffset UsableUntil { get; }

    public AuthenticationHeaderValue Authorization()
    {
        // Each call returns a fresh header instance carrying the raw token.
        return new(BearerScheme, _value);
    }

    public override string ToString()
    {
        // The bearer value is left out here; only the expiry appears, in round-trip "O" format.
        return $"ContaboAccessToken {{ Value = ***, UsableUntil = {UsableUntil:O} }}";
    }
}
