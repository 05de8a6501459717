/*
 * Fixed bounds for API calls: a 30 second deadline, a maximum response body size and a page cap.
 */
namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Configuration;

using System;

internal sealed record ContaboLimits(TimeSpan Deadline, int MaxBodyBytes, int MaxPages)
{
    private const int DeadlineSeconds = 30;
    /// <summary>
    /// 4 * 1024 * 1024 is 4,194,304 bytes.
    /// </summary>
    private const int BodyBytes = 4 * 1024 * 1024;
    private const int Pages = 1_000;

    public static ContaboLimits Default { get; } =
        new(
            Deadline: TimeSpan.FromSeconds(DeadlineSeconds),
            MaxBodyBytes: BodyBytes,
            MaxPages: Pages
        );
}
