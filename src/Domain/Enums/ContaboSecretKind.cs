namespace Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;

/// <summary>
/// What a secret is for: a <c>password</c> secret or an <c>ssh</c> key.
/// </summary>
public enum ContaboSecretKind
{
    /// <summary>
    /// Starts at 1, so a zero value is never a valid kind.
    /// </summary>
    Password = 1,

    Ssh
}
