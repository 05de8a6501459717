using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// The answer to a command: either it held, or the <see cref="Failure"/> that stopped it.
/// Valueless — a command has nothing to hand back but the finding that stopped it.
/// </summary>
public sealed record ContaboResult(ContaboFailure? Failure)
{
    /// <summary>The command held.</summary>
    public static ContaboResult Accept() => new((ContaboFailure?)null);

    /// <summary>The command did not hold, for the finding that stopped it.</summary>
    public static ContaboResult Fail(ContaboFailure failure) => new(failure);
}
