using Hostpanel.Sdk.Plugins.Store;

using Renrelia.Hostpanel.Plugins.Contabo.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Contabo.Domain;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Storage;

/// <summary>Remembers, in the store the panel gives this plugin alone, the things Contabo will not say again.</summary>
internal sealed class ContaboMarkStore(IPluginStore store) : IContaboMarks
{
    /// <inheritdoc />
    public async Task<bool> IsSetAsync(long id, ContaboMark mark, CancellationToken ct)
    {
        // Any stored value counts as set; the value itself is never read.
        return await store.GetAsync(ContaboMarkKeys.For(id, mark), ct) is not null;
    }

    /// <inheritdoc />
    public async Task SetAsync(long id, ContaboMark mark, bool present, CancellationToken ct)
    {
        string key = ContaboMarkKeys.For(id, mark);

        if (present)
        {
            // The value only marks presence.
            await store.SetAsync(key, ContaboMarkKeys.SetValue, ct);
            return;
        }

        // Clearing removes the key rather than storing a false value, so absence alone means
        // unset.
        await store.RemoveAsync(key, ct);
    }
}
