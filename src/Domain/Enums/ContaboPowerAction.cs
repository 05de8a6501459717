namespace Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;

/// <summary>
/// The power actions an instance can be given.
/// </summary>
public enum ContaboPowerAction
{
    /// <summary>
    /// Numbered from 1, so default(ContaboPowerAction) is no action.
    /// </summary>
    Start = 1,

    Stop,

    Restart
}
