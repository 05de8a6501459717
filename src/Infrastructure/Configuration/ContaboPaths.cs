/*
 * Builds the relative Contabo API paths that ContaboEndpoint.Resolve prefixes with a slash and the
 * base address.
 */
namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Configuration;

using System;
using System.Globalization;

internal static class ContaboPaths
{
    public const string Instances = "v1/compute/instances";
    public const string Images = "v1/compute/images";
    public const string DataCenters = "v1/data-centers";
    public const string Secrets = "v1/secrets";
    public const string StartAction = "start";
    public const string StopAction = "stop";
    public const string RestartAction = "restart";
    public const string ResetPasswordAction = "resetPassword";

    /// <summary>
    /// The invariant culture keeps ids as plain digits, for example 12345 gives
    /// "v1/compute/instances/12345".
    /// </summary>
    public static string Instance(long id) =>
        Instances + "/" + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// For example, Action(7, StopAction) gives "v1/compute/instances/7/actions/stop".
    /// </summary>
    public static string Action(long id, string action) => Instance(id) + "/actions/" + action;

    public static string Cancel(long id) => Instance(id) + "/cancel";

    /// <summary>
    /// Image ids are escaped, so a slash inside an id cannot add a path segment.
    /// </summary>
    public static string Image(string imageId) => Images + "/" + Uri.EscapeDataString(imageId);

    public static string Secret(long id) => Secrets + "/" + id.ToString(CultureInfo.InvariantCulture);
}
