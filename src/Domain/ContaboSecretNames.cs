using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// The names the plugin stores an installation's root password and public SSH key under, filed
/// by service identifier so neither is pinned to a provider-specific identifier.
/// </summary>
public static class ContaboSecretNames
{
    /// <summary>
    /// Service 7 gives "hostpanel-service-7-root-password" and "hostpanel-service-7-ssh-key".
    /// Secrets are found by these names, so changing any part leaves stored secrets unfound.
    /// </summary>
    private const string Prefix = "hostpanel-service-";
    private const string PasswordSuffix = "-root-password";
    private const string SshKeySuffix = "-ssh-key";

    /// <summary>The name an installation's root password is stored under.</summary>
    public static string RootPassword(int serviceId) =>
        Prefix + serviceId.ToString(CultureInfo.InvariantCulture) + PasswordSuffix;

    /// <summary>The name an installation's public SSH key is stored under.</summary>
    public static string SshKey(int serviceId) =>
        Prefix + serviceId.ToString(CultureInfo.InvariantCulture) + SshKeySuffix;
}
