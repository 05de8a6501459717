using System;

namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// Turns the megabytes the Contabo API carries into the bytes the panel carries, both in binary
/// multiples.
/// </summary>
public static class ContaboSizes
{
    /// <summary>A megabyte in bytes, using 1024 as a kilobyte.</summary>
    private const long BytesPerMegabyte = 1024L * 1024L;

    /// <summary>Megabytes as bytes, rounding any fraction; nothing for an absent or unusable figure.</summary>
    public static long? FromMegabytes(double? megabytes)
    {
        // NaN, the infinities and negative figures give null rather than a meaningless byte count.
        if (megabytes is not { } mb || !double.IsFinite(mb) || mb < 0)
        {
            return null;
        }

        // 1.5 MB gives 1,572,864 bytes, and a half byte rounds up.
        return (long)Math.Round(mb * BytesPerMegabyte, MidpointRounding.AwayFromZero);
    }
}
