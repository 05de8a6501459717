/*
 * Picks the default login user name for a Contabo instance from its operating system type string.
 */
namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

using System;

public static class ContaboDefaultUsers
{
    public const string Root = "root";
    public const string Administrator = "administrator";
    private const string WindowsType = "Windows";

    /// <summary>
    /// The comparison ignores case, so "windows" also gives "administrator"; null or any other
    /// value falls back to "root".
    /// </summary>
    public static string For(string osType) =>
        string.Equals(osType, WindowsType, StringComparison.OrdinalIgnoreCase) ? Administrator : Root;
}
