using System.Collections.Generic;

namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>One page of a list — the items, which page it is, and how far the list reaches.</summary>
public sealed record ContaboPage<T>(IReadOnlyList<T> Items, int Page, int TotalPages, int TotalElements)
{
    /// <summary>Whether pages follow this one.</summary>
    public bool HasNext => Page < TotalPages;
}
