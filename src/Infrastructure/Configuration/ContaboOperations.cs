/*
 * Constant human-readable labels, so every error raised by the same call names it with identical
 * wording that can be compared or searched for.
 */
namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Configuration;

/// <summary>Operation names, which errors carry so that "get instance" and "list
/// instances" are not both reported as the former.</summary>
internal static class ContaboOperations
{
    /// <summary>
    /// Labels the access-token request, which fails separately from the instance, image and secret
    /// calls and has no counterpart among the IContaboApi methods.
    /// </summary>
    public const string Token = "get access token";
    public const string GetInstance = "get instance";
    public const string ListInstances = "list instances";
    public const string CreateInstance = "create instance";
    public const string Reinstall = "reinstall instance";
    public const string ResetPassword = "reset password";
    /// <summary>
    /// One label covers start, stop and restart alike.
    /// </summary>
    public const string Power = "power action";
    public const string Cancel = "cancel instance";
    public const string GetImage = "get image";
    public const string ListImages = "list images";
    public const string ListDataCenters = "list data centers";
    public const string ListSecrets = "list secrets";
    public const string CreateSecret = "create secret";
    public const string UpdateSecret = "update secret";
    public const string DeleteSecret = "delete secret";
}
