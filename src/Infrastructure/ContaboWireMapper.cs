using Renrelia.Hostpanel.Plugins.Contabo.Domain;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure;

/// <summary>Turns Contabo's answers, kept in the raw shape of the wire, into the plugin's values.</summary>
/// <remarks>Only the wire crosses a layer. The careful readings of a number, a date, and a fact are made here.</remarks>
internal static class ContaboWireMapper
{
    private const string DateFormat = "yyyy-MM-dd";
    private const string VpsCapability = "VPS";
    private const string VdsCapability = "VDS";

    /// <summary>Reads one server.</summary>
    /// <exception cref="ContaboApiException">The answer is not one Contabo could have written.</exception>
    public static ContaboInstance Instance(string operation, ContaboInstanceWire wire)
    {
        // An id of zero or below is rejected. Missing text fields become empty strings, and a
        // missing or unreadable cancel date stays null instead of failing.
        return wire.InstanceId <= 0
            ? throw new ContaboApiException(ContaboApiFailureKind.Unexpected, operation, "an instance has no valid id")
            : new ContaboInstance(
                wire.InstanceId,
                wire.DisplayName ?? string.Empty,
                ContaboInstanceStatuses.Parse(wire.Status),
                wire.ProductId ?? string.Empty,
                wire.Region ?? string.Empty,
                Address(wire.IpConfig?.V4),
                Address(wire.IpConfig?.V6),
                wire.CpuCores,
                ContaboSizes.FromMegabytes(wire.RamMb),
                ContaboSizes.FromMegabytes(wire.DiskMb),
                Date(wire.CancelDate));
    }

    /// <summary>Reads the answer that holds one server.</summary>
    /// <exception cref="ContaboApiException">The answer is not one Contabo could have written, or does not hold one server.</exception>
    public static ContaboInstance SingleInstance(string operation, ContaboInstancesWire wire)
    {
        return Instance(operation, Single(operation, wire.Data));
    }

    /// <summary>Reads a page of the servers on the customer's account.</summary>
    /// <exception cref="ContaboApiException">The answer is not one Contabo could have written.</exception>
    public static ContaboPage<ContaboInstance> InstancePage(string operation, ContaboInstancesWire wire)
    {
        // One malformed server fails the whole page.
        ContaboInstance[] items = [.. Data(operation, wire.Data).Select(item => Instance(operation, item))];
        return Page(operation, wire.Pagination, items);
    }

    /// <summary>Reads one image.</summary>
    /// <exception cref="ContaboApiException">The answer is not one Contabo could have written.</exception>
    public static ContaboImage Image(string operation, ContaboImageWire wire)
    {
        // The null test lets the compiler treat the id passed on as non-null.
        return !ContaboImageIds.IsWellFormed(wire.ImageId) || wire.ImageId is null
            ? throw new ContaboApiException(ContaboApiFailureKind.Unexpected, operation, "an image has no valid id")
            : new ContaboImage(wire.ImageId, wire.Name ?? string.Empty, wire.OsType ?? string.Empty);
    }

    /// <summary>Reads the answer that holds one image.</summary>
    /// <exception cref="ContaboApiException">The answer is not one Contabo could have written, or does not hold one image.</exception>
    public static ContaboImage SingleImage(string operation, ContaboImagesWire wire)
    {
        return Image(operation, Single(operation, wire.Data));
    }

    /// <summary>Reads a page of the images the account can use.</summary>
    /// <exception cref="ContaboApiException">The answer is not one Contabo could have written.</exception>
    public static ContaboPage<ContaboImage> ImagePage(string operation, ContaboImagesWire wire)
    {
        ContaboImage[] items = [.. Data(operation, wire.Data).Select(item => Image(operation, item))];
        return Page(operation, wire.Pagination, items);
    }

    /// <summary>
    /// Reads a page of the places a server can be, keeping those that carry a slug and marking those that can
    /// hold a server.
    /// </summary>
    /// <exception cref="ContaboApiException">The answer is not one Contabo could have written.</exception>
    public static ContaboPage<ContaboDataCenter> DataCenterPage(string operation, ContaboDataCentersWire wire)
    {
        ContaboDataCenter[] items =
        [
            .. Data(operation, wire.Data)
                .Where(item => !string.IsNullOrEmpty(item.RegionSlug))
                .Select(item => new ContaboDataCenter(
                    item.RegionSlug ?? string.Empty,
                    item.RegionName ?? string.Empty,
                    item.Capabilities is not null
                        && (item.Capabilities.Contains(VpsCapability, StringComparer.Ordinal)
                            || item.Capabilities.Contains(VdsCapability, StringComparer.Ordinal)))),
        ];
        return Page(operation, wire.Pagination, items);
    }

    /// <summary>
    /// Reads a page of the secrets on the customer's account, keeping those carrying the name and setting the
    /// rest apart.
    /// </summary>
    /// <exception cref="ContaboApiException">The answer is not one Contabo could have written.</exception>
    public static ContaboPage<ContaboId> SecretPage(string operation, ContaboSecretsWire wire, string name)
    {
        ContaboId[] items =
        [
            .. Data(operation, wire.Data)
                .Where(item => item.SecretId > 0 && string.Equals(item.Name, name, StringComparison.Ordinal))
                .Select(item => new ContaboId(item.SecretId)),
        ];
        return Page(operation, wire.Pagination, items);
    }

    /// <summary>Reads the secret Contabo wrote.</summary>
    /// <exception cref="ContaboApiException">The answer is not one Contabo could have written.</exception>
    public static ContaboId CreatedSecret(string operation, ContaboSecretsWire wire)
    {
        ContaboSecretWire secret = Single(operation, wire.Data);
        return secret.SecretId <= 0
            ? throw new ContaboApiException(ContaboApiFailureKind.Unexpected, operation, "the secret has no valid id")
            : new ContaboId(secret.SecretId);
    }

    /// <summary>Reads the server Contabo created.</summary>
    /// <exception cref="ContaboApiException">The answer is not one Contabo could have written.</exception>
    public static ContaboId CreatedInstance(string operation, ContaboCreatedEnvelopeWire wire)
    {
        ContaboCreatedWire created = Single(operation, wire.Data);
        return created.InstanceId <= 0
            ? throw new ContaboApiException(ContaboApiFailureKind.Unexpected, operation, "the instance has no valid id")
            : new ContaboId(created.InstanceId);
    }

    /// <summary>Reads the date Contabo set the server to leave on.</summary>
    /// <exception cref="ContaboApiException">The answer is not one Contabo could have written.</exception>
    public static ContaboCancellation Cancellation(string operation, ContaboCancelEnvelopeWire wire)
    {
        // Unlike a server's optional cancel date, a cancellation answer without a readable date is
        // rejected.
        DateOnly? date = Date(Single(operation, wire.Data).CancelDate);

        return new ContaboCancellation(date ?? throw new ContaboApiException(ContaboApiFailureKind.Unexpected, operation, "the cancellation has no valid date"));
    }

    /// <summary>Names the kind of secret Contabo's wire uses for one.</summary>
    /// <exception cref="InvalidOperationException">The kind is a value this code does not handle.</exception>
    public static string SecretType(ContaboSecretKind kind)
    {
        // These strings go onto the wire as written. Any other enum value, such as an undefined
        // cast integer, throws.
        return kind switch
        {
            ContaboSecretKind.Password => "password",
            ContaboSecretKind.Ssh => "ssh",
            _ => throw new InvalidOperationException("The secret kind is a value this code does not handle."),
        };
    }

    private static string? Address(ContaboIpWire? wire)
    {
        // A blank or whitespace-only address becomes null, so an empty string never reaches an
        // instance.
        return wire?.Ip is null || string.IsNullOrWhiteSpace(wire.Ip) ? null : wire.Ip;
    }

    private static DateOnly? Date(string? text)
    {
        // The exact pattern with the invariant culture means the panel's culture never changes the
        // reading. A single-digit month or day, extra text, or null text gives null rather than an
        // error.
        return DateOnly.TryParseExact(text, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly value)
            ? value
            : null;
    }

    private static IReadOnlyList<T> Data<T>(string operation, IReadOnlyList<T>? data)
    {
        // A missing data array is an error, but an empty one is not, so a page of zero items reads
        // fine.
        return data ?? throw new ContaboApiException(ContaboApiFailureKind.Unexpected, operation, "the answer has no data");
    }

    private static T Single<T>(string operation, IReadOnlyList<T>? data)
        where T : class
    {
        IReadOnlyList<T> items = Data(operation, data);

        // Both an empty list and a list of several items are errors; the first of many is never
        // taken.
        return items.Count != 1
            ? throw new ContaboApiException(ContaboApiFailureKind.Unexpected, operation, "the answer does not hold one item")
            : items[0];
    }

    private static ContaboPage<T> Page<T>(string operation, ContaboPaginationWire? pagination, IReadOnlyList<T> items)
    {
        // If any one of the three figures is missing or not whole, the whole answer is rejected.
        // Page 0 is accepted.
        if (Whole(pagination?.Page) is not int page
            || Whole(pagination?.TotalPages) is not int totalPages
            || Whole(pagination?.TotalElements) is not int totalElements)
        {
            throw new ContaboApiException(ContaboApiFailureKind.Unexpected, operation, "the answer has no paging figures");
        }

        return new(items, page, totalPages, totalElements);
    }

    private static int? Whole(double? value)
    {
        // Paging figures arrive as doubles; only whole numbers from 0 to int.MaxValue pass. For
        // example, 3.0 gives 3, while 2.5, -1, NaN and infinity give null.
        return value is { } number && number is >= 0 and <= int.MaxValue && Math.Floor(number) == number ? (int)number : null;
    }
}
