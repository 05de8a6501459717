using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Contabo.Application.Interfaces;

/// <summary>
/// What the panel records about a service that the API cannot be asked about.
/// </summary>
public interface IContaboMarks
{
    Task<bool> IsSetAsync(long id, ContaboMark mark, CancellationToken ct);

    /// <summary>
    /// A false present clears the mark, so this one call both sets and clears.
    /// </summary>
    Task SetAsync(long id, ContaboMark mark, bool present, CancellationToken ct);
}
