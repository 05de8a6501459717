/*
 * Implements the Contabo API contract by turning each operation into a ContaboCall (verb,
 * operation tag, path, and query or body), sending it through one shared ContaboSender, and
 * mapping the returned wire shape into domain types with ContaboWireMapper. Each method checks the
 * result's Failure first and passes it on unchanged, so mapping runs only on success. Listing
 * operations share ReadAllAsync, which requests pages from 1 upward until a page reports no next
 * page, up to a configured page limit.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Renrelia.Hostpanel.Plugins.Contabo.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Contabo.Domain;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure;

/// <summary>The real <see cref="IContaboApi"/>: shapes the contract into requests and reads.</summary>
internal sealed class ContaboApiClient : IContaboApi
{
    /// <summary>
    /// Every request goes through this one sender, which the constructor builds from the injected
    /// HTTP client, endpoint, logger, limits, clock and token cache.
    /// </summary>
    private readonly ContaboSender _sender;
    /// <summary>
    /// Upper bound on how many pages ReadAllAsync fetches for one listing, read once from the
    /// limits here.
    /// </summary>
    private readonly int _maxPages;

    public ContaboApiClient(HttpClient http, ContaboEndpoint endpoint, TimeProvider time,
        ILogger logger, ContaboLimits limits, ContaboTokenCache tokens)
    {
        _sender = new ContaboSender(http, endpoint, logger, limits, time, tokens);
        _maxPages = limits.MaxPages;
    }

    public async Task<ContaboResult<ContaboInstance>> GetInstanceAsync(long id, CancellationToken ct)
    {
        // A single-instance read uses the same wire shape as the instance listing, with an empty
        // query, and SingleInstance turns that body into one instance.
        ContaboResult<ContaboInstancesWire> body = await _sender
            .SendAsync<ContaboInstancesWire>(ContaboCall.Get(ContaboOperations.GetInstance, ContaboPaths.Instance(id), []), ct)
            .ConfigureAwait(false);
        return body.Failure is { } failure
            ? ContaboResult<ContaboInstance>.Fail(failure)
            : ContaboResult<ContaboInstance>.Accept(ContaboWireMapper.SingleInstance(ContaboOperations.GetInstance, body.Value));
    }

    public async Task<ContaboResult<IReadOnlyList<ContaboInstance>>> FindInstancesAsync(string displayName, CancellationToken ct)
    {
        // The display name goes to the server as a query filter, and the combined pages are then
        // filtered again with ordinal, case-sensitive equality. For a search for "web", an
        // instance named "Web" or "web-2" is dropped if the server returned it.
        ContaboResult<IReadOnlyList<ContaboInstance>> all = await ReadAllAsync(
            page => InstancesPageAsync(page, ContaboQuery.ListingPageSize, displayName, ct), ct).ConfigureAwait(false);
        return all.Failure is { } failure
            ? ContaboResult<IReadOnlyList<ContaboInstance>>.Fail(failure)
            : ContaboResult<IReadOnlyList<ContaboInstance>>.Accept(all.Value
                .Where(instance => string.Equals(instance.DisplayName, displayName, StringComparison.Ordinal))
                .ToArray());
    }

    /// <summary>
    /// Reads exactly one page chosen by the caller; passing null adds no display-name filter to the
    /// query.
    /// </summary>
    public Task<ContaboResult<ContaboPage<ContaboInstance>>> ListInstancesAsync(int page, int size, CancellationToken ct)
        => InstancesPageAsync(page, size, null, ct);

    public async Task<ContaboResult<ContaboId>> CreateInstanceAsync(ContaboNewInstance instance, CancellationToken ct)
    {
        ContaboInstallation installation = instance.Installation;
        // The SSH key is sent as a list of secret ids, or null when the installation has none (see
        // Keys).
        ContaboCreateInstanceWire body = new(
            installation.ImageId, instance.ProductId, instance.Region,
            Keys(installation), installation.RootPasswordSecretId, instance.PeriodMonths, instance.DisplayName, installation.DefaultUser);
        // The created envelope is mapped to the new instance's id, not to a full instance.
        ContaboResult<ContaboCreatedEnvelopeWire> created = await _sender
            .SendAsync<ContaboCreatedEnvelopeWire>(ContaboCall.Post(ContaboOperations.CreateInstance, ContaboPaths.Instances, body), ct)
            .ConfigureAwait(false);
        return created.Failure is { } failure
            ? ContaboResult<ContaboId>.Fail(failure)
            : ContaboResult<ContaboId>.Accept(ContaboWireMapper.CreatedInstance(ContaboOperations.CreateInstance, created.Value));
    }

    public Task<ContaboResult> ReinstallAsync(long id, ContaboInstallation installation, CancellationToken ct)
    {
        // Reinstall sends only the installation fields as a PUT on the instance path. Product,
        // region, period and display name are not part of this body.
        ContaboReinstallWire body = new(installation.ImageId, Keys(installation),
            installation.RootPasswordSecretId, installation.DefaultUser);
        return _sender.SendAsync(ContaboCall.Put(ContaboOperations.Reinstall, ContaboPaths.Instance(id), body), ct);
    }

    /// <summary>
    /// The new password is referred to by its secret id; the password text is not sent.
    /// </summary>
    public Task<ContaboResult> ResetPasswordAsync(long id, long passwordSecretId, CancellationToken ct)
        => _sender.SendAsync(
            ContaboCall.Post(ContaboOperations.ResetPassword, ContaboPaths.Action(id, ContaboPaths.ResetPasswordAction), new ContaboResetPasswordWire(passwordSecretId)), ct);

    public Task<ContaboResult> PowerAsync(long id, ContaboPowerAction action, CancellationToken ct)
    {
        // Maps each power action to its action path segment. Any other enum value, such as a cast
        // integer, throws instead of returning a failed result.
        string step = action switch
        {
            ContaboPowerAction.Start => ContaboPaths.StartAction,
            ContaboPowerAction.Stop => ContaboPaths.StopAction,
            ContaboPowerAction.Restart => ContaboPaths.RestartAction,
            _ => throw new InvalidOperationException("The power action is a value this code does not handle."),
        };
        // Power actions are posts with no body.
        return _sender.SendAsync(ContaboCall.Post(ContaboOperations.Power, ContaboPaths.Action(id, step)), ct);
    }

    public async Task<ContaboResult<ContaboCancellation>> CancelAsync(long id, CancellationToken ct)
    {
        // Cancellation posts an empty cancel body, and the response envelope is mapped to the
        // cancellation result.
        ContaboResult<ContaboCancelEnvelopeWire> body = await _sender
            .SendAsync<ContaboCancelEnvelopeWire>(
                ContaboCall.Post(ContaboOperations.Cancel, ContaboPaths.Cancel(id), new ContaboCancelWire()), ct)
            .ConfigureAwait(false);
        return body.Failure is { } failure
            ? ContaboResult<ContaboCancellation>.Fail(failure)
            : ContaboResult<ContaboCancellation>.Accept(ContaboWireMapper.Cancellation(ContaboOperations.Cancel, body.Value));
    }

    public async Task<ContaboResult<ContaboImage>> GetImageAsync(string imageId, CancellationToken ct)
    {
        // A malformed image id is answered locally as NotFound without any request, so callers see
        // the same failure as for an unknown id.
        if (!ContaboImageIds.IsWellFormed(imageId))
            return ContaboResult<ContaboImage>.Fail(ContaboFailure.NotFound);
        ContaboResult<ContaboImagesWire> body = await _sender
            .SendAsync<ContaboImagesWire>(ContaboCall.Get(ContaboOperations.GetImage, ContaboPaths.Image(imageId), []), ct)
            .ConfigureAwait(false);
        return body.Failure is { } failure
            ? ContaboResult<ContaboImage>.Fail(failure)
            : ContaboResult<ContaboImage>.Accept(ContaboWireMapper.SingleImage(ContaboOperations.GetImage, body.Value));
    }

    public Task<ContaboResult<IReadOnlyList<ContaboImage>>> ListImagesAsync(CancellationToken ct)
        => ReadAllAsync(async page =>
        {
            // Every image page uses the shared listing page size; ReadAllAsync supplies the page
            // number.
            ContaboResult<ContaboImagesWire> body = await _sender
                .SendAsync<ContaboImagesWire>(ContaboCall.Get(ContaboOperations.ListImages, ContaboPaths.Images, Paging(page, ContaboQuery.ListingPageSize)), ct)
                .ConfigureAwait(false);
            return body.Failure is { } failure
                ? ContaboResult<ContaboPage<ContaboImage>>.Fail(failure)
                : ContaboResult<ContaboPage<ContaboImage>>.Accept(ContaboWireMapper.ImagePage(ContaboOperations.ListImages, body.Value));
        }, ct);

    public Task<ContaboResult<IReadOnlyList<ContaboDataCenter>>> ListDataCentersAsync(CancellationToken ct)
        => ReadAllAsync(async page =>
        {
            ContaboResult<ContaboDataCentersWire> body = await _sender
                .SendAsync<ContaboDataCentersWire>(
                    ContaboCall.Get(ContaboOperations.ListDataCenters, ContaboPaths.DataCenters, Paging(page, ContaboQuery.ListingPageSize)), ct)
                .ConfigureAwait(false);
            return body.Failure is { } failure
                ? ContaboResult<ContaboPage<ContaboDataCenter>>.Fail(failure)
                : ContaboResult<ContaboPage<ContaboDataCenter>>.Accept(ContaboWireMapper.DataCenterPage(ContaboOperations.ListDataCenters, body.Value));
        }, ct);

    public Task<ContaboResult<IReadOnlyList<ContaboId>>> FindSecretsAsync(string name, CancellationToken ct)
        => ReadAllAsync(async page =>
        {
            // The name filter is appended after the paging parameters, and SecretPage also
            // receives the name to use when mapping the page.
            List<KeyValuePair<string, string>> query = [.. Paging(page, ContaboQuery.ListingPageSize), new(ContaboQuery.Name, name)];
            ContaboResult<ContaboSecretsWire> body = await _sender
                .SendAsync<ContaboSecretsWire>(ContaboCall.Get(ContaboOperations.ListSecrets, ContaboPaths.Secrets, query), ct)
                .ConfigureAwait(false);
            return body.Failure is { } failure
                ? ContaboResult<ContaboPage<ContaboId>>.Fail(failure)
                : ContaboResult<ContaboPage<ContaboId>>.Accept(ContaboWireMapper.SecretPage(ContaboOperations.ListSecrets, body.Value, name));
        }, ct);

    public async Task<ContaboResult<ContaboId>> CreateSecretAsync(string name, ContaboSecretKind kind, string value, CancellationToken ct)
    {
        // The secret kind is converted to its wire type before sending.
        ContaboCreateSecretWire body = new(name, value, ContaboWireMapper.SecretType(kind));
        // The create response is read in the same wire shape as a secrets listing, and
        // CreatedSecret takes the new id from it.
        ContaboResult<ContaboSecretsWire> created = await _sender
            .SendAsync<ContaboSecretsWire>(ContaboCall.Post(ContaboOperations.CreateSecret, ContaboPaths.Secrets, body), ct)
            .ConfigureAwait(false);
        return created.Failure is { } failure
            ? ContaboResult<ContaboId>.Fail(failure)
            : ContaboResult<ContaboId>.Accept(ContaboWireMapper.CreatedSecret(ContaboOperations.CreateSecret, created.Value));
    }

    /// <summary>
    /// PATCH carries only the new value, so other fields of the secret are not included in the
    /// request.
    /// </summary>
    public Task<ContaboResult> UpdateSecretAsync(long id, string value, CancellationToken ct)
        => _sender.SendAsync(
            ContaboCall.Patch(ContaboOperations.UpdateSecret, ContaboPaths.Secret(id), new ContaboUpdateSecretWire(value)), ct);

    public Task<ContaboResult> DeleteSecretAsync(long id, CancellationToken ct)
        => _sender.SendAsync(ContaboCall.Delete(ContaboOperations.DeleteSecret, ContaboPaths.Secret(id)), ct);

    /// <summary>
    /// Invariant culture keeps the numbers free of locale-specific formatting; page 2 with size 50
    /// becomes the strings "2" and "50" under the page and size keys.
    /// </summary>
    private static IReadOnlyList<KeyValuePair<string, string>> Paging(int page, int size) =>
    [
        new(ContaboQuery.Page, page.ToString(CultureInfo.InvariantCulture)),
        new(ContaboQuery.Size, size.ToString(CultureInfo.InvariantCulture)),
    ];

    private async Task<ContaboResult<ContaboPage<ContaboInstance>>> InstancesPageAsync(
        int page, int size, string? displayName, CancellationToken ct)
    {
        // Paging is copied into a mutable list so the optional display-name filter can be
        // appended.
        List<KeyValuePair<string, string>> query = [.. Paging(page, size)];
        if (displayName is not null) query.Add(new(ContaboQuery.DisplayName, displayName));
        ContaboResult<ContaboInstancesWire> body = await _sender
            .SendAsync<ContaboInstancesWire>(ContaboCall.Get(ContaboOperations.ListInstances, ContaboPaths.Instances, query), ct)
            .ConfigureAwait(false);
        return body.Failure is { } failure
            ? ContaboResult<ContaboPage<ContaboInstance>>.Fail(failure)
            : ContaboResult<ContaboPage<ContaboInstance>>.Accept(ContaboWireMapper.InstancePage(ContaboOperations.ListInstances, body.Value));
    }

    /// <summary>
    /// Wraps the optional SSH key secret id in a one-element list, or gives null when there is
    /// none, so the request body carries null rather than an empty list.
    /// </summary>
    private static IReadOnlyList<long>? Keys(ContaboInstallation installation) =>
        installation.SshKeySecretId is { } key ? [key] : null;

    /// <summary>
    /// Calls readPage with 1, 2, 3 and so on, gathering items in page order. With a limit of 3, if
    /// page 1 has a next page and page 2 does not, it returns after two requests with the items of
    /// both pages.
    /// </summary>
    private async Task<ContaboResult<IReadOnlyList<T>>> ReadAllAsync<T>(
        Func<int, Task<ContaboResult<ContaboPage<T>>>> readPage, CancellationToken ct)
    {
        List<T> items = [];
        for (int page = 1; page <= _maxPages; page++)
        {
            // Cancellation is checked before every page request, so a cancelled token stops the
            // loop between pages.
            ct.ThrowIfCancellationRequested();
            ContaboResult<ContaboPage<T>> reading = await readPage(page).ConfigureAwait(false);
            // A failure on any page discards the items already gathered and returns only that
            // failure.
            if (reading.Failure is { } failure)
                return ContaboResult<IReadOnlyList<T>>.Fail(failure);
            items.AddRange(reading.Value.Items);
            // The first page whose HasNext is false ends the listing, including an empty first
            // page.
            if (!reading.Value.HasNext)
                return ContaboResult<IReadOnlyList<T>>.Accept(items);
        }
        // Reaching the page limit while pages still report more throws an exception rather than
        // returning a failed result.
        throw new ContaboApiException(ContaboApiFailureKind.Unexpected,
            "a listing did not end within the page limit");
    }
}
