namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Configuration;

/// <summary>Query string parameter names as the API spells them.</summary>
internal static class ContaboQuery
{
    public const string Page = "page";
    public const string Size = "size";
    /// <summary>
    /// Camel case as the API spells it; the casing has to stay.
    /// </summary>
    public const string DisplayName = "displayName";
    public const string Name = "name";
    public const string Type = "type";

    /// <summary>The page size used when listing.</summary>
    public const int ListingPageSize = 100;
}
