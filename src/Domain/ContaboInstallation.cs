namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// Which image an instance is installed from, and the two credentials it is installed with.
/// </summary>
/// <remarks>
/// The platform has no notion of a product's "software" - these three things only exist as arguments to
/// an install, and where they ride is the plugin's own decision. So they travel here, together, rather
/// than scattered across <c>Create</c>'s parameter list and the panel's two secrets once more.
/// </remarks>
/// <param name="ImageId">An <c>imageId</c> the product's package chose from Contabo's public catalog.</param>
/// <param name="RootPasswordSecretId">The panel secret holding the root password.</param>
/// <param name="SshKeySecretId">Another panel secret, holding an OpenSSH public key - or <c>null</c> to install with a password alone.</param>
/// <param name="DefaultUser">The account Contabo creates alongside <c>root</c>, or <c>null</c> for none.</param>
public sealed record ContaboInstallation(
    string ImageId,
    long RootPasswordSecretId,
    long? SshKeySecretId,
    string? DefaultUser);
