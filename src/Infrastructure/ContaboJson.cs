using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure;

/// <summary>
/// How the plugin reads and writes the platform's answers.
/// </summary>
internal static class ContaboJson
{
    /// <summary>
    /// The settings in effect.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new();
}
