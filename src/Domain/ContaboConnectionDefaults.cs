namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// The plugin's defaulted connection parameters in one place.
/// </summary>
public static class ContaboConnectionDefaults
{
    /// <summary>
    /// A bare host name without scheme or path; TokenPath is joined to AuthHost instead.
    /// </summary>
    public const string ApiHost = "api.contabo.com";

    public const string AuthHost = "auth.contabo.com";

    public const int Port = 443;

    /// <summary>Appended to <see cref="AuthHost"/> to form the token URL.</summary>
    public const string TokenPath = "/auth/realms/contabo/protocol/openid-connect/token";
}
