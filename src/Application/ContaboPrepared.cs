using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Contabo.Domain;

namespace Renrelia.Hostpanel.Plugins.Contabo.Application;

// An order that is not yet ready answers as a refusal and must not create.

/// <summary>The dependencies of one installation, or the refusal that keeps it from starting.</summary>
internal sealed class ContaboPrepared
{
    private readonly ContaboInstallation? _value;

    /// <summary>
    /// Private, so only Ready and Refuse build one, and each sets exactly one of the value and the
    /// failure.
    /// </summary>
    private ContaboPrepared (ContaboInstallation? value, PanelRefusalReason? failure)
    {
        _value = value;
        Failure = failure;
    }

    /// <summary>Why there is no installation, or <c>null</c> when there is one.</summary>
    public PanelRefusalReason? Failure { get; }

    /// <summary>The refusal of an order that was not ready.</summary>
    public PanelRefusalReason Refusal
    {
        // Reading this on a ready order throws, so check Failure first.
        get => Failure ?? throw new InvalidOperationException ("A ready installation has no refusal.");
    }

    /// <summary>The installation a ready order named; there is none after a refusal.</summary>
    public ContaboInstallation Value
    {
        // Reading this after a refusal throws; a non-null Failure means there is no value.
        get => _value ?? throw new InvalidOperationException ("A refused installation has no value.");
    }

    /// <summary>An order that carries everything its plan needs.</summary>
    public static ContaboPrepared Ready (ContaboInstallation installation)
    {
        return new ContaboPrepared (installation, null);
    }

    /// <summary>An order that cannot produce an installation yet.</summary>
    public static ContaboPrepared Refuse (PanelRefusalReason reason)
    {
        return new ContaboPrepared (null, reason);
    }
}
