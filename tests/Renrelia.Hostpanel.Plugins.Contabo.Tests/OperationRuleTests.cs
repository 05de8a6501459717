/*
 * Tests the rules inside the provider's operation groups rather than whole jobs: order validation
 * and placement, power idempotence and waiting, secret storage, the image cache and listing
 * cursors. Some tests go through Panel. Others build ContaboPowerOperations, ContaboSecretStore or
 * ContaboReadOperations directly, with a FakeTimeProvider and an in-memory store, so that time and
 * API answers can be controlled. The nested ForwardingApi subclasses change one or two API calls:
 * Frozen keeps power changes from taking effect, Deleting forces secret deletion to fail, and
 * Counting records reads and answers listing pages itself.
 */
using ContaboCloud;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.Contabo.Application;
using Renrelia.Hostpanel.Plugins.Contabo.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Contabo.Domain;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Storage;

namespace Renrelia.Hostpanel.Plugins.Contabo.Tests;

/// <summary>The rules of the operation groups: orders, power, secrets and reads.</summary>
public sealed class OperationRuleTests
{
    /// <summary>
    /// The arguments are region setting, period setting, name, plan, image, order location and the
    /// expected refusal. A null expected value means the order must succeed.
    /// </summary>
    [Theory]
    [InlineData(null, null, " web", "V153", Panel.Linux, null, PanelRefusalReason.NameInvalid)]
    [InlineData(null, null, "web", "V1", Panel.Linux, null, PanelRefusalReason.PlanRejected)]
    [InlineData(null, null, "web", "V153", "ubuntu", null, PanelRefusalReason.ImageUnavailable)]
    [InlineData(null, null, "web", "V153", "00000000-0000-4000-8000-000000000000", null, PanelRefusalReason.ImageUnavailable)]
    [InlineData("MARS", null, "web", "V153", Panel.Linux, null, PanelRefusalReason.LocationUnavailable)]
    [InlineData("MARS", null, "web", "V153", Panel.Linux, "EU", null)]
    [InlineData(null, "6", "web", "V153", Panel.Linux, null, PanelRefusalReason.LocationUnavailable)]
    [InlineData(null, null, "web", "V153", Panel.Linux, "JPN", PanelRefusalReason.LocationUnavailable)]
    [InlineData(null, null, "web", "V153", Panel.Linux, "MARS", PanelRefusalReason.LocationUnavailable)]
    public async Task An_order_is_refused_before_anything_is_ordered(
        string? region, string? period, string name, string plan, string image, string? location, PanelRefusalReason? expected)
    {
        // Region and period are passed as plug-in settings, so they apply to every order this
        // Panel sends.
        var panel = new Panel(region, period);

        var created = await panel.CreateAsync(Panel.Order(1, name, plan, image, location));

        Assert.Equal(expected, created.Reason);
        // A refused order must leave no instance behind: the count is 1 when expected is null and
        // 0 otherwise, which shows that validation happens before CreateInstanceAsync.
        Assert.Equal(expected is null ? 1 : 0, (await panel.Api().ListInstancesAsync(1, 10, default)).Value.TotalElements);
    }

    [Fact]
    public async Task An_order_goes_to_the_location_then_the_region_setting_and_is_answered_by_name_once_placed()
    {
        var panel = new Panel(region: "UK", period: "12");

        // Orders 1 and 2 share the name web-1. Order 2 must be answered AlreadyDone with order 1's
        // value, found by display name, not placed as a second instance.
        var first = await panel.CreateAsync(Panel.Order(1, "web-1"));
        var again = await panel.CreateAsync(Panel.Order(2, "web-1"));
        // An order location overrides the UK region setting, while orders without one use it.
        await panel.CreateAsync(Panel.Order(3, "web-3", location: "US-east"));

        Assert.Equal(PanelOperationOutcome.AlreadyDone, again.Outcome);
        Assert.Equal(first.Value, again.Value);
        var listed = await panel.Provider.ListServersAsync(new PanelListAccountsContext(Panel.Server, null), default);
        // The listing holds only two instances, so the repeated name created nothing. The location
        // shows that the order location is used first and the region setting second.
        Assert.Equal([("web-1", "UK"), ("web-3", "US-east")], listed.Accounts.Select(account => (account.Name!, account.Location!)));
    }

    [Fact]
    public async Task An_order_Contabo_refuses_removes_the_secrets_it_saved()
    {
        // AUS passes the plug-in's own region check but is still refused with ProviderRefused. The
        // secrets saved before the order must therefore be deleted again after that refusal.
        var panel = new Panel(region: "AUS");

        var created = await panel.CreateAsync(Panel.Order(1, key: "ssh-ed25519 AAAAC3Nza user@host"));

        Assert.Equal(PanelRefusalReason.ProviderRefused, created.Reason);
        Assert.Empty((await panel.Api().FindSecretsAsync(ContaboSecretNames.RootPassword(1), default)).Value);
        Assert.Empty((await panel.Api().FindSecretsAsync(ContaboSecretNames.SshKey(1), default)).Value);
    }

    [Fact]
    public async Task Repeated_power_actions_answer_AlreadyDone()
    {
        var panel = new Panel();
        await panel.CreateAsync(Panel.Order(1));
        var suspend = new PanelSuspendContext(Panel.Server, panel.Service(1));

        // A new order is already running, so start and unsuspend have nothing to do. The first
        // suspend is Done, the repeat is AlreadyDone, and stop is AlreadyDone because suspending
        // also stopped the instance.
        Assert.Equal(PanelActionResult.AlreadyDone(), await panel.Provider.StartServerAsync(panel.Account(1), default));
        Assert.Equal(PanelActionResult.AlreadyDone(), await panel.Provider.UnsuspendServerAsync(panel.Account(1), default));
        Assert.Equal(PanelActionResult.Done(), await panel.Provider.SuspendServerAsync(suspend, default));
        Assert.Equal(PanelActionResult.AlreadyDone(), await panel.Provider.SuspendServerAsync(suspend, default));
        Assert.Equal(PanelActionResult.AlreadyDone(), await panel.Provider.StopServerAsync(panel.Account(1), default));
        // Reboot on a suspended instance is NotApplicable, unlike the Busy answer for an instance
        // that was only stopped.
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.NotApplicable), await panel.Provider.RebootServerAsync(panel.Account(1), default));
    }

    [Fact]
    public async Task A_service_without_an_instance_is_NotFound_and_its_termination_AlreadyDone()
    {
        var panel = new Panel();
        await panel.CreateAsync(Panel.Order(1));
        var gone = new PanelService(1, "999999");

        // Two kinds of missing instance both answer NotFound: a service with no reference, and a
        // reference (999999) that names no instance.
        Assert.Equal(PanelActionResult.NotFound(), await panel.Provider.StartServerAsync(new PanelAccountContext(Panel.Server, new PanelService(1, null)), default));
        Assert.Equal(PanelActionResult.NotFound(), await panel.Provider.StopServerAsync(new PanelAccountContext(Panel.Server, gone), default));
        var terminated = await panel.Provider.TerminateOrScheduleServerAsync(new PanelTerminateContext(Panel.Server, gone), default);

        // Terminating an instance that is gone counts as already done, answers Removed, and still
        // deletes the secrets of service 1.
        Assert.Equal(PanelOperationOutcome.AlreadyDone, terminated.Outcome);
        Assert.Equal(VirtualServerTermination.Removed, terminated.Value);
        Assert.Empty((await panel.Api().FindSecretsAsync(ContaboSecretNames.RootPassword(1), default)).Value);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_power_change_that_does_not_show_in_time_is_Pending(bool readsFail)
    {
        var panel = new Panel();
        await panel.CreateAsync(Panel.Order(1));
        await panel.Provider.StopServerAsync(panel.Account(1), default);
        // The power operations are built directly so that ContaboStateWait polls on a fake clock
        // that the loop below moves forward.
        var time = new FakeTimeProvider();
        var power = new ContaboPowerOperations(NullLogger.Instance, new ContaboMarkStore(new InMemoryPluginStore()), new ContaboStateWait(time));
        // Frozen accepts the start without passing it on, so the instance never shows as running.
        var api = new Frozen(panel.Api(), readsFail);

        var starting = power.StartAsync(api, panel.Service(1), default);
        // Each step moves the fake clock one polling interval, then waits 5 ms of real time so the
        // waiting continuation can run. There are at most 100 steps, so a wait that never ends
        // fails the test instead of hanging.
        for (var step = 0; step < 100 && !starting.IsCompleted; step++)
        {
            time.Advance(ContaboPolling.Interval);
            await Task.Delay(5);
        }

        Assert.Equal(PanelActionResult.Pending(), await starting);
        // With working reads, Pending must come only after the full polling limit has passed on
        // the fake clock. With failing reads it may come sooner.
        Assert.True(readsFail || time.GetUtcNow() - time.Start >= ContaboPolling.Limit);
    }

    [Fact]
    public async Task Saving_a_secret_again_updates_it_and_deleting_counts_a_missing_one_as_gone()
    {
        var panel = new Panel();
        var secrets = new ContaboSecretStore(NullLogger.Instance);
        var name = ContaboSecretNames.RootPassword(1);

        // Both saves use the same name. The second must update the existing secret in place and
        // return the same id, leaving one secret.
        var first = await secrets.SaveAsync(panel.Api(), name, ContaboSecretKind.Password, "Secret-pass1", default);
        var second = await secrets.SaveAsync(panel.Api(), name, ContaboSecretKind.Password, "Secret-pass2", default);

        Assert.Equal(first.Value, second.Value);
        Assert.Single((await panel.Api().FindSecretsAsync(name, default)).Value);
        // A delete that fails with NotFound counts as success, so no failure is reported. Any
        // other failure, such as AccessDenied, is passed back to the caller.
        Assert.Null((await secrets.DeleteAllAsync(new Deleting(panel.Api(), ContaboFailure.NotFound), 1, default)).Failure);
        Assert.Equal(ContaboFailure.AccessDenied, (await secrets.DeleteAllAsync(new Deleting(panel.Api(), ContaboFailure.AccessDenied), 1, default)).Failure);
    }

    [Fact]
    public async Task The_image_catalog_is_kept_for_a_while_then_read_again()
    {
        var time = new FakeTimeProvider();
        var reads = new ContaboReadOperations(time, new ContaboMarkStore(new InMemoryPluginStore()));
        var api = new Counting(new Panel().Api());

        // The second read, one minute after the first, must be served from the cache with no API
        // call.
        await reads.ListImagesAsync(api, default);
        time.Advance(TimeSpan.FromMinutes(1));
        await reads.ListImagesAsync(api, default);
        Assert.Equal(1, api.ImageReads);

        // The clock is now 61 minutes past the first read, so the cache has expired and the
        // catalog is read again, giving two reads and the handler's three images.
        time.Advance(TimeSpan.FromHours(1));
        Assert.Equal(3, (await reads.ListImagesAsync(api, default)).Value!.Count);
        Assert.Equal(2, api.ImageReads);
    }

    /// <summary>
    /// Counting reports every page as one of three. Page 3 is therefore the last and gets no next
    /// cursor, and each earlier page's cursor is its page number plus one.
    /// </summary>
    [Theory]
    [InlineData(null, 1, "2")]
    [InlineData("2", 2, "3")]
    [InlineData("3", 3, null)]
    public async Task The_listing_cursor_is_the_page_number(string? cursor, int page, string? next)
    {
        var reads = new ContaboReadOperations(TimeProvider.System, new ContaboMarkStore(new InMemoryPluginStore()));
        var api = new Counting(new Panel().Api());

        var listed = await reads.ListServersAsync(api, cursor, default);

        // Every listing asks for 100 instances per page.
        Assert.Equal((page, 100), api.Asked);
        Assert.Equal(next, listed.NextCursor);
    }

    /// <summary>
    /// Only a positive whole number names a page, so these cursors are refused.
    /// </summary>
    [Theory]
    [InlineData("x")]
    [InlineData("0")]
    [InlineData("-1")]
    public async Task A_cursor_that_names_no_page_is_refused(string cursor)
    {
        var reads = new ContaboReadOperations(TimeProvider.System, new ContaboMarkStore(new InMemoryPluginStore()));

        Assert.Equal(PanelOperationOutcome.Refused, (await reads.ListServersAsync(new Counting(new Panel().Api()), cursor, default)).Outcome);
    }

    /// <summary>
    /// A failure other than a refused sign-in, here PaymentRequired, is reported as
    /// ProviderRefused, not CredentialsRejected.
    /// </summary>
    [Fact]
    public async Task A_connection_test_failing_otherwise_than_on_sign_in_is_ProviderRefused() =>
        Assert.Equal(PanelConnectionOutcome.ProviderRefused,
            (await ContaboReadOperations.TestConnectionAsync(new Counting(new Panel().Api(), ContaboFailure.PaymentRequired), default)).Outcome);

    /// <summary>Accepts power actions without passing them on; with failing reads, reads fail once one was accepted.</summary>
    private sealed class Frozen(IContaboApi inner, bool readsFail) : ForwardingApi(inner)
    {
        /// <summary>
        /// Set by the first accepted power action. From then on, and only when readsFail is true,
        /// instance reads fail with NotFound.
        /// </summary>
        private bool _accepted;

        public override Task<ContaboResult<ContaboInstance>> GetInstanceAsync(long id, CancellationToken ct) =>
            _accepted && readsFail ? Task.FromResult(ContaboResult<ContaboInstance>.Fail(ContaboFailure.NotFound)) : base.GetInstanceAsync(id, ct);

        public override Task<ContaboResult> PowerAsync(long id, ContaboPowerAction action, CancellationToken ct)
        {
            _accepted = true;
            return Task.FromResult(ContaboResult.Accept());
        }
    }

    /// <summary>Finds one secret of every name and answers its deletion with a failure.</summary>
    private sealed class Deleting(IContaboApi inner, ContaboFailure failure) : ForwardingApi(inner)
    {
        /// <summary>
        /// Every name matches one secret with id 5, whether or not it was saved, so DeleteAllAsync
        /// always has exactly one deletion to attempt.
        /// </summary>
        public override Task<ContaboResult<IReadOnlyList<ContaboId>>> FindSecretsAsync(string name, CancellationToken ct) =>
            Task.FromResult(ContaboResult<IReadOnlyList<ContaboId>>.Accept([new ContaboId(5)]));

        public override Task<ContaboResult> DeleteSecretAsync(long id, CancellationToken ct) =>
            Task.FromResult(ContaboResult.Fail(failure));
    }

    /// <summary>Counts catalog reads, and answers instance pages of three (or the given failure).</summary>
    private sealed class Counting(IContaboApi inner, ContaboFailure? failure = null) : ForwardingApi(inner)
    {
        public int ImageReads { get; private set; }

        /// <summary>
        /// Holds the page number and page size of the most recent ListInstancesAsync call.
        /// </summary>
        public (int Page, int Size) Asked { get; private set; }

        public override Task<ContaboResult<IReadOnlyList<ContaboImage>>> ListImagesAsync(CancellationToken ct)
        {
            ImageReads++;
            return base.ListImagesAsync(ct);
        }

        public override Task<ContaboResult<ContaboPage<ContaboInstance>>> ListInstancesAsync(int page, int size, CancellationToken ct)
        {
            Asked = (page, size);
            // The given failure, when there is one, replaces every page. Otherwise each page comes
            // back empty, at the asked page number, reporting 3 and 0.
            return Task.FromResult(failure is { } refused
                ? ContaboResult<ContaboPage<ContaboInstance>>.Fail(refused)
                : ContaboResult<ContaboPage<ContaboInstance>>.Accept(new([], page, 3, 0)));
        }
    }
}
