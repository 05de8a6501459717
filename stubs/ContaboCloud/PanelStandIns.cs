// Stands in for what the panel hands the plug-in: its plug-in store, and HTTP clients that run on the Contabo
// stand-in (ContaboCloudHandler) instead of the network.
using System.Collections.Concurrent;
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Store;

namespace ContaboCloud;

/// <summary>The panel's plug-in store, kept in memory.</summary>
public sealed class InMemoryPluginStore : IPluginStore
{
    private readonly ConcurrentDictionary<string, string> _values = new(StringComparer.Ordinal);

    public Task<string?> GetAsync(string key, CancellationToken ct) =>
        Task.FromResult(_values.TryGetValue(key, out var value) ? value : null);

    public Task SetAsync(string key, string value, CancellationToken ct)
    {
        _values[key] = value;
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string key, CancellationToken ct)
    {
        _values.TryRemove(key, out _);
        return Task.CompletedTask;
    }
}

/// <summary>The panel's transport, handing out clients on the Contabo stand-in (or a handler in front of it).</summary>
public sealed class ContaboCloudTransport(HttpMessageHandler cloud) : IPanelTransport
{
    public HttpClient CreateClient() => new(cloud, disposeHandler: false);
}
