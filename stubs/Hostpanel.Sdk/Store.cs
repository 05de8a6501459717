// Stands in for the panel's plug-in SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in calls.
namespace Hostpanel.Sdk.Plugins.Store;

/// <summary>The string values the panel keeps for one plug-in, by key.</summary>
public interface IPluginStore
{
    /// <summary>The value kept under <paramref name="key"/>, or null.</summary>
    Task<string?> GetAsync(string key, CancellationToken ct);

    Task SetAsync(string key, string value, CancellationToken ct);

    Task RemoveAsync(string key, CancellationToken ct);
}
