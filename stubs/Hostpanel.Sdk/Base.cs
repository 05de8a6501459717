// Stands in for the panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>What every provisioning provider the panel loads is built on.</summary>
public abstract class ProvisioningProviderBase
{
    private readonly IConfiguration _configuration;

    /// <summary>A provider for the plug-in <paramref name="pluginId"/>, reading the panel's configuration.</summary>
    protected ProvisioningProviderBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrEmpty(pluginId);
        _configuration = configuration;
        Logger = logger;
    }

    /// <summary>The logger the panel handed the provider.</summary>
    protected ILogger Logger { get; }

    /// <summary>The configured value for <paramref name="key"/>; null when unset.</summary>
    protected string? GetConfig(string key) => _configuration[key];
}

/// <summary>Where the panel hands a plug-in its outgoing HTTP clients.</summary>
public interface IPanelTransport
{
    /// <summary>A client for one dispatched operation.</summary>
    HttpClient CreateClient();
}
