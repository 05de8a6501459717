namespace Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;

/// <summary>
/// What the panel records about a service that the API cannot be asked about.
/// </summary>
public enum ContaboMark
{
    /// <summary>
    /// The only mark; it is 1, so zero matches no mark.
    /// </summary>
    Suspended = 1
}
