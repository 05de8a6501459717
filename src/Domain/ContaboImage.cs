namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// A product's image, as a package may choose it.
/// </summary>
/// <param name="Id">Its image identifier.</param>
/// <param name="Name">Its display name.</param>
/// <param name="OsType">Either <c>"Linux"</c> or <c>"Windows"</c> - which fixes its panel line.</param>
public sealed record ContaboImage(string Id, string Name, string OsType);
