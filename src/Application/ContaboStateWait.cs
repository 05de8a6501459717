using Renrelia.Hostpanel.Plugins.Contabo.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Contabo.Domain;

namespace Renrelia.Hostpanel.Plugins.Contabo.Application;

/// <summary>Reads an instance again and again until it shows a change, or the wait runs out.</summary>
internal sealed class ContaboStateWait(TimeProvider time)
{
    /// <summary>
    /// Reads the instance at once, then every <see cref="ContaboPolling.Interval"/>, until
    /// <paramref name="condition"/> holds (true) or <see cref="ContaboPolling.Limit"/> has passed (false).
    /// A read that fails ends the wait with false.
    /// </summary>
    public async Task<bool> UntilAsync(
        IContaboApi api,
        long id,
        Func<ContaboInstance, bool> condition,
        CancellationToken ct)
    {
        var started = time.GetTimestamp();
        while (true)
        {
            var read = await api.GetInstanceAsync(id, ct).ConfigureAwait(false);
            if (read.Failure is not null)
            {
                return false;
            }

            if (condition(read.Value))
            {
                return true;
            }

            if (time.GetElapsedTime(started) >= ContaboPolling.Limit)
            {
                return false;
            }

            await Task.Delay(ContaboPolling.Interval, time, ct).ConfigureAwait(false);
        }
    }
}
