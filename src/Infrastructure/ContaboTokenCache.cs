using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure;

/// <summary>
/// The access token the API has, held back for the time it is fit to be used for.
/// </summary>
/// <remarks>
/// Asking the platform for a new token on every call would double the traffic
/// for nothing, so a token that has not yet lapsed is kept — but not until its
/// own end. It comes back a short while early, so a request leaving now cannot
/// carry a token that answers "expired" while the plugin believes it is fine.
/// </remarks>
internal sealed class ContaboTokenCache
{
    /// <summary>
    /// How long a token stops being usable before the platform would itself
    /// turn it away.
    /// </summary>
    public static readonly TimeSpan Margin = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Keys are compared ordinally, so credentials that differ only in case stay separate.
    /// </summary>
    private readonly ConcurrentDictionary<string, ContaboAccessToken> _tokens =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Gets the cached token for a key, when one is held and usable at that moment.
    /// </summary>
    /// <param name="key">The credentials' identity.</param>
    /// <param name="now">The current instant.</param>
    /// <returns>The cached token, or nothing.</returns>
    public ContaboAccessToken? Find(string key, DateTimeOffset now)
    {
        // A lapsed entry is not removed here. It stays until it is overwritten, forgotten or
        // cleared.
        return _tokens.TryGetValue(key, out ContaboAccessToken? token) && token.UsableUntil > now
            ? token
            : null;
    }

    /// <summary>
    /// Keeps a token for a key. Bounded, so no amount of churn holds the heap open.
    /// </summary>
    /// <param name="key">The credentials' identity.</param>
    /// <param name="token">The token.</param>
    public void Keep(string key, ContaboAccessToken token)
    {
        // At 1,000 entries the whole cache is emptied rather than one entry evicted. Every key
        // then fetches a new token on its next call.
        if (_tokens.Count >= MaxEntries)
        {
            _tokens.Clear();
        }

        _tokens[key] = token;
    }

    /// <summary>
    /// Gives a token up, when it is still the one that would be handed back.
    /// </summary>
    /// <param name="key">The credentials' identity.</param>
    /// <param name="token">The token the caller was given.</param>
    public void Forget(string key, ContaboAccessToken token)
    {
        // The pair overload removes only when the stored value equals this token, so a newer one
        // is left alone.
        _tokens.TryRemove(new KeyValuePair<string, ContaboAccessToken>(key, token));
    }

    private const int MaxEntries = 1_000;
}
