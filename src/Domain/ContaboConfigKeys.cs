namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// Keys a product seeds into the service's configuration values.
/// </summary>
public static class ContaboConfigKeys
{
    /// <summary>The region the service is placed in.</summary>
    public const string Region = "region";

    /// <summary>How long the service runs for.</summary>
    public const string Period = "period";
}
