/*
 * Describes one Contabo region by slug and display name, and whether it hosts servers.
 */
namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

public sealed record ContaboDataCenter(string RegionSlug, string RegionName, bool HostsServers);
