/*
 * Checks the infrastructure layer in two halves. ContaboWireMapper turns the API's wire records
 * into checked results and throws ContaboApiException when a required figure is missing or
 * malformed. ContaboSender's token caching and single retry are checked by counting requests per
 * host through the Panel fixture's Relay.To. Relay.Answer bends chosen answers to a forced status,
 * and the tests return null where the normal answer is wanted. The mapper tests build wire records
 * directly, while the sender tests go through the API or the provider.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Contabo.Domain;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Contabo.Infrastructure;
using Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.Contabo.Tests;

/// <summary>How answers are read (ContaboWireMapper) and how calls are sent (ContaboSender).</summary>
public sealed class InfrastructureRuleTests
{
    private const string Api = "api.contabo.com";
    private const string Auth = "auth.contabo.com";
    /// <summary>
    /// Size 10, one element, one page, on page 1, in the order size, total elements, total pages,
    /// page.
    /// </summary>
    private static readonly ContaboPaginationWire OnePage = new(10, 1, 1, 1);

    /// <summary>
    /// A valid running V153 instance with 4 cores, 8192 MB of RAM and 102400 MB of disk. Only its
    /// id, cancel date and IPv4 address vary between tests.
    /// </summary>
    private static ContaboInstanceWire Instance(long id = 7, string? cancelDate = null, string? ipv4 = "192.0.2.7") =>
        new(id, "web-1", "V153", "EU", "running", new ContaboIpConfigWire(new ContaboIpWire(ipv4), null), 4, 8192, 102400, cancelDate);

    /// <summary>
    /// Rows with no data list, with none, or with two instances (ids 7 and 8) fail on the count.
    /// The single row with id 0 fails because 0 does not pass as an id.
    /// </summary>
    [Theory]
    [InlineData(null, 7L)]
    [InlineData(0, 7L)]
    [InlineData(2, 7L)]
    [InlineData(1, 0L)]
    public void A_single_instance_answer_needs_exactly_one_instance_with_an_id(int? count, long id) =>
        Assert.Throws<ContaboApiException>(() => ContaboWireMapper.SingleInstance("get instance", new ContaboInstancesWire(
            OnePage, count is { } n ? [.. Enumerable.Range(0, n).Select(i => Instance(id + i))] : null)));

    [Fact]
    public void An_instance_reads_its_sizes_and_drops_an_unreadable_date_or_blank_address()
    {
        // Sizes arrive in megabytes: 8192 MB is 8 << 30 bytes and 102400 MB is 100 << 30. A date
        // that is not yyyy-MM-dd and an address of only space come back null instead of failing
        // the instance.
        var instance = ContaboWireMapper.Instance("get instance", Instance(cancelDate: "ASAP", ipv4: " "));

        Assert.Equal((8L << 30, 100L << 30), (instance.MemoryBytes!.Value, instance.DiskBytes!.Value));
        Assert.Null(instance.CancelDate);
        Assert.Null(instance.Ipv4);
        Assert.Equal(new DateOnly(2027, 1, 15), ContaboWireMapper.Instance("get instance", Instance(cancelDate: "2027-01-15")).CancelDate);
    }

    /// <summary>
    /// The rows in order are: no pagination object, no page number, a fractional page count, a
    /// negative element count, and a NaN page count. Each one throws.
    /// </summary>
    [Theory]
    [InlineData(false, 1.0, 1.0, 1.0)]
    [InlineData(true, null, 1.0, 1.0)]
    [InlineData(true, 1.0, 2.5, 1.0)]
    [InlineData(true, 1.0, 1.0, -1.0)]
    [InlineData(true, 1.0, double.NaN, 1.0)]
    public void A_page_needs_whole_paging_figures(bool present, double? page, double? totalPages, double? totalElements) =>
        Assert.Throws<ContaboApiException>(() => ContaboWireMapper.InstancePage("list instances", new ContaboInstancesWire(
            present ? new ContaboPaginationWire(10, totalElements, totalPages, page) : null, [Instance()])));

    /// <summary>
    /// Page 2 of 3 has a next page; page 3 of 3 does not.
    /// </summary>
    [Fact]
    public void A_page_tells_whether_another_follows()
    {
        Assert.True(ContaboWireMapper.InstancePage("list instances", new ContaboInstancesWire(new(10, 25, 3, 2), [Instance()])).HasNext);
        Assert.False(ContaboWireMapper.InstancePage("list instances", new ContaboInstancesWire(new(10, 25, 3, 3), [Instance()])).HasNext);
    }

    /// <summary>
    /// The cancel answer's date is required, unlike an instance's unreadable cancel date, which is
    /// dropped. An unpadded date, a timestamp or no date at all throws.
    /// </summary>
    [Theory]
    [InlineData("2027-1-15")]
    [InlineData("2027-01-15T00:00:00Z")]
    [InlineData(null)]
    public void A_cancellation_needs_a_plain_date(string? date) =>
        Assert.Throws<ContaboApiException>(() => ContaboWireMapper.Cancellation("cancel instance", new ContaboCancelEnvelopeWire([new ContaboCancelledWire(date)])));

    [Fact]
    public void An_image_needs_a_well_formed_id() =>
        Assert.Throws<ContaboApiException>(() => ContaboWireMapper.Image("get image", new ContaboImageWire("ubuntu", "ubuntu", "Linux")));

    /// <summary>
    /// A centre without a slug is skipped. A null capability list counts as empty, and only VPS or
    /// VDS make HostsServers true.
    /// </summary>
    [Fact]
    public void Data_centres_host_servers_only_with_VPS_or_VDS_and_need_a_slug()
    {
        var page = ContaboWireMapper.DataCenterPage("list data centers", new ContaboDataCentersWire(OnePage,
        [
            new("EU", "European Union", ["VDS"]),
            new("JPN", "Japan", ["ObjectStorage"]),
            new("UK", "United Kingdom", null!),
            new(null!, "Nowhere", ["VPS"]),
        ]));

        Assert.Equal([("EU", true), ("JPN", false), ("UK", false)], page.Items.Select(centre => (centre.RegionSlug, centre.HostsServers)));
    }

    /// <summary>
    /// Listing by name keeps only exact matches that carry a valid id, so the -old name and the
    /// entry with id 0 are dropped.
    /// </summary>
    [Fact]
    public void A_secret_page_keeps_only_the_exact_name() =>
        Assert.Equal([new ContaboId(3)], ContaboWireMapper.SecretPage("list secrets", new ContaboSecretsWire(OnePage,
            [new(3, "hostpanel-service-1-ssh-key"), new(4, "hostpanel-service-1-ssh-key-old"), new(0, "hostpanel-service-1-ssh-key")]),
            "hostpanel-service-1-ssh-key").Items);

    /// <summary>
    /// Two listings need one sign-in and two API calls, so the token is cached between calls.
    /// </summary>
    [Fact]
    public async Task The_sender_keeps_its_token_for_later_calls()
    {
        var panel = new Panel();
        var api = panel.Api();

        await api.ListInstancesAsync(1, 1, default);
        await api.ListInstancesAsync(1, 1, default);

        Assert.Equal((1, 2), (panel.Relay.To(Auth), panel.Relay.To(Api)));
    }

    /// <summary>
    /// After one listing (1 sign-in, 1 call), a single 401 on the cached token brings one new
    /// sign-in and one retry. The counts reach 2 and 3, and no failure is returned.
    /// </summary>
    [Fact]
    public async Task A_refused_cached_token_is_replaced_and_the_call_tried_once_more()
    {
        var panel = new Panel();
        var api = panel.Api();
        await api.ListInstancesAsync(1, 1, default);
        var refusals = 1;
        panel.Relay.Answer = request => request.RequestUri!.Host == Api && refusals-- > 0 ? HttpStatusCode.Unauthorized : null;

        var listed = await api.ListInstancesAsync(1, 1, default);

        Assert.Null(listed.Failure);
        Assert.Equal((2, 3), (panel.Relay.To(Auth), panel.Relay.To(Api)));
    }

    /// <summary>
    /// A token fetched during the same call is not refreshed on 401, so the counts stay at 1 and 1.
    /// The next call starts from that cached token: once it is refused, the call signs in again (2)
    /// and retries once (3). That second refusal comes back as AccessDenied.
    /// </summary>
    [Fact]
    public async Task A_refusal_of_a_fresh_token_is_not_tried_again_and_a_second_refusal_ends_the_retry()
    {
        var panel = new Panel();
        var api = panel.Api();
        panel.Relay.Answer = request => request.RequestUri!.Host == Api ? HttpStatusCode.Unauthorized : null;

        Assert.Equal(ContaboFailure.AccessDenied, (await api.ListInstancesAsync(1, 1, default)).Failure);
        Assert.Equal((1, 1), (panel.Relay.To(Auth), panel.Relay.To(Api)));
        Assert.Equal(ContaboFailure.AccessDenied, (await api.ListInstancesAsync(1, 1, default)).Failure);
        Assert.Equal((2, 3), (panel.Relay.To(Auth), panel.Relay.To(Api)));
    }

    /// <summary>
    /// A wrong password stops at the token service. The resulting AccessDenied becomes the panel's
    /// UnreachablePanel, and the API is never called.
    /// </summary>
    [Fact]
    public async Task A_refused_sign_in_is_access_denied_without_an_api_call()
    {
        var panel = new Panel();

        var refused = await panel.Provider.GetServerUsageAsync(new(Panel.Server with { Password = "wrong" }, new(1, "7")), default);

        Assert.Equal(PanelRefusalReason.UnreachablePanel, refused.Reason);
        Assert.Equal((1, 0), (panel.Relay.To(Auth), panel.Relay.To(Api)));
    }

    /// <summary>
    /// Answers that are not refusals are thrown, not returned. A 302 from the API and a 400 from
    /// the token service are Unexpected, 429 is RateLimited, and 502 or 503 is ServerError.
    /// </summary>
    [Theory]
    [InlineData(Api, HttpStatusCode.Found, ContaboApiFailureKind.Unexpected)]
    [InlineData(Api, HttpStatusCode.TooManyRequests, ContaboApiFailureKind.RateLimited)]
    [InlineData(Api, HttpStatusCode.BadGateway, ContaboApiFailureKind.ServerError)]
    [InlineData(Auth, HttpStatusCode.BadRequest, ContaboApiFailureKind.Unexpected)]
    [InlineData(Auth, HttpStatusCode.ServiceUnavailable, ContaboApiFailureKind.ServerError)]
    public async Task A_redirect_or_an_answer_that_is_no_refusal_throws_its_kind(string host, HttpStatusCode status, ContaboApiFailureKind kind)
    {
        var panel = new Panel();
        panel.Relay.Answer = request => request.RequestUri!.Host == host ? status : null;

        var thrown = await Assert.ThrowsAsync<ContaboApiException>(() => panel.Api().GetInstanceAsync(7, default));

        Assert.Equal(kind, thrown.Kind);
    }
}
