namespace Renrelia.Hostpanel.Plugins.Contabo.Application;

/// <summary>Waits out a state change that arrives after the call that started it.</summary>
public static class ContaboPolling
{
    /// <summary>How often a waited change is looked for again.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds (5);

    /// <summary>How long a waited change is waited for before the host takes over.</summary>
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds (60);
}
