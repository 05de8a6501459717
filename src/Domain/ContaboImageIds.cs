using System;

namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// Reading an operator-supplied image id.
/// </summary>
/// <remarks>
/// A package stores the image as text, because its field is a dropdown the operator may instead leave
/// absent. Whatever the platform would reject in those bytes is caught here, at the operator's
/// save - which is the only moment the operator can fix them.
/// </remarks>
public static class ContaboImageIds
{
    /// <summary>
    /// Parsed exactly as <c>D</c>-format: thirty-two hex digits with hyphens. This platform's two image
    /// ids, and every image id in sight, are written that way.
    /// </summary>
    private const string CanonicalFormat = "D";

    /// <summary>Whether the platform would accept the id at all.</summary>
    public static bool IsWellFormed(string imageId) => Guid.TryParseExact(imageId, CanonicalFormat, out _);
}
