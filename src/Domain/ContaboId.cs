namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// A resource's refined identifier.
/// </summary>
public sealed record ContaboId(long Value);
