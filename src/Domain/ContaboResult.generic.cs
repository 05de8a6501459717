using System;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// One of the plugin's own answers: a value it could build, or the finding that stopped it.
/// </summary>
/// <typeparam name="T">The value the answer carries, where it carries one.</typeparam>
public sealed class ContaboResult<T>
    where T : class
{
    private readonly T? _value;

    /// <summary>
    /// Only Accept and Fail build an answer. One holds a value with no failure, the other a failure
    /// with no value.
    /// </summary>
    private ContaboResult(T? value, ContaboFailure? failure)
    {
        // Value throws whenever this is null, so callers read Failure before Value.
        _value = value;
        Failure = failure;
    }

    /// <summary>What stopped the answer, or nothing where it held.</summary>
    public ContaboFailure? Failure { get; }

    /// <summary>The value the answer carries.</summary>
    /// <exception cref="InvalidOperationException">The answer carries a finding, not a value.</exception>
    public T Value => _value ?? throw new InvalidOperationException("A refused answer has no value.");

    /// <summary>An answer carrying <paramref name="value"/>.</summary>
    public static ContaboResult<T> Accept(T value)
    {
        return new ContaboResult<T>(value, null);
    }

    /// <summary>A refused answer, for the <paramref name="failure"/> that stopped it.</summary>
    public static ContaboResult<T> Fail(ContaboFailure failure)
    {
        // A refused answer keeps no value, so reading Value on it throws rather than handing back
        // null.
        return new ContaboResult<T>(null, failure);
    }
}
