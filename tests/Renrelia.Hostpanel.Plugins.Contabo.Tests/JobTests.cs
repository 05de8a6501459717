/*
 * Drives each provisioning job of ContaboProvisioningProvider end to end through Panel, which
 * sends the provider's HTTP traffic through Relay into ContaboCloudHandler. Most tests first order
 * service 1 with Panel.CreateAsync. That call records the returned provisioning reference, so that
 * Panel.Service and Panel.Account can name the instance in later jobs. Each result is checked on
 * its outcome and then against state read back: power state through GetServerUsageAsync, and
 * secrets or instances through a second API client on the same handler. The last theory checks
 * that every job refuses a malformed connection before any request reaches the relay.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.Contabo.Domain;

namespace Renrelia.Hostpanel.Plugins.Contabo.Tests;

/// <summary>One test a job, through the provider as the panel joins it.</summary>
public sealed class JobTests
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own Panel, its own
    /// handler state and an empty Relay.Requests list; the assertions that no request was sent
    /// depend on this.
    /// </summary>
    private readonly Panel _panel = new();

    [Fact]
    public async Task CreateServer_orders_a_running_instance_and_answers_its_reference_and_addresses()
    {
        // Passing a key makes the order store an SSH key secret as well as the root password,
        // which the two Assert.Single checks below count.
        var created = await _panel.CreateAsync(Panel.Order(1, key: "ssh-ed25519 AAAAC3Nza user@host"));

        Assert.Equal(PanelOperationOutcome.Done, created.Outcome);
        // The reference must parse back into an instance id; later jobs find the instance only
        // through this parsed value.
        Assert.NotNull(ContaboReferences.Parse(created.Value!.ProvisioningRef));
        Assert.NotNull(created.Value.Ipv4);
        Assert.NotNull(created.Value.Ipv6);
        Assert.Equal(VirtualServerPowerState.On, await _panel.PowerAsync(1));
        var api = _panel.Api();
        // Secrets are looked up by names built from the service id, so both names are tied to
        // service 1, and exactly one secret must exist under each.
        Assert.Single((await api.FindSecretsAsync(ContaboSecretNames.RootPassword(1), default)).Value);
        Assert.Single((await api.FindSecretsAsync(ContaboSecretNames.SshKey(1), default)).Value);
    }

    [Fact]
    public async Task StartServer_starts_a_stopped_instance()
    {
        await _panel.CreateAsync(Panel.Order(1));
        // Stop first, because starting an instance that is already running answers AlreadyDone,
        // not Done (see Repeated_power_actions_answer_AlreadyDone).
        await _panel.Provider.StopServerAsync(_panel.Account(1), default);

        var started = await _panel.Provider.StartServerAsync(_panel.Account(1), default);

        Assert.Equal(PanelOperationOutcome.Done, started.Outcome);
        Assert.Equal(VirtualServerPowerState.On, await _panel.PowerAsync(1));
    }

    [Fact]
    public async Task StopServer_stops_a_running_instance()
    {
        await _panel.CreateAsync(Panel.Order(1));

        var stopped = await _panel.Provider.StopServerAsync(_panel.Account(1), default);

        Assert.Equal(PanelOperationOutcome.Done, stopped.Outcome);
        Assert.Equal(VirtualServerPowerState.Off, await _panel.PowerAsync(1));
    }

    [Fact]
    public async Task RebootServer_restarts_a_running_instance_and_refuses_a_stopped_one()
    {
        await _panel.CreateAsync(Panel.Order(1));

        // Reboot is checked twice. A running instance answers Done and is still On afterwards.
        Assert.Equal(PanelOperationOutcome.Done, (await _panel.Provider.RebootServerAsync(_panel.Account(1), default)).Outcome);
        Assert.Equal(VirtualServerPowerState.On, await _panel.PowerAsync(1));

        await _panel.Provider.StopServerAsync(_panel.Account(1), default);
        // On a plain stopped instance, reboot is refused as Busy. After a suspend it is refused as
        // NotApplicable instead (see Repeated_power_actions_answer_AlreadyDone).
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.Busy), await _panel.Provider.RebootServerAsync(_panel.Account(1), default));
    }

    [Fact]
    public async Task SuspendServer_marks_and_stops_the_instance_so_that_start_is_refused()
    {
        await _panel.CreateAsync(Panel.Order(1));

        // Suspend takes its own context type rather than an account context, but names the same
        // service.
        var suspended = await _panel.Provider.SuspendServerAsync(new PanelSuspendContext(Panel.Server, _panel.Service(1)), default);

        Assert.Equal(PanelOperationOutcome.Done, suspended.Outcome);
        Assert.Equal(VirtualServerPowerState.Suspended, await _panel.PowerAsync(1));
        // Start is refused while the suspend mark stands, so a suspended instance cannot be
        // powered back on from the panel.
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.NotApplicable), await _panel.Provider.StartServerAsync(_panel.Account(1), default));
    }

    [Fact]
    public async Task UnsuspendServer_clears_the_mark_and_leaves_the_instance_stopped()
    {
        await _panel.CreateAsync(Panel.Order(1));
        await _panel.Provider.SuspendServerAsync(new PanelSuspendContext(Panel.Server, _panel.Service(1)), default);

        var unsuspended = await _panel.Provider.UnsuspendServerAsync(_panel.Account(1), default);

        Assert.Equal(PanelOperationOutcome.Done, unsuspended.Outcome);
        // Unsuspending only clears the mark. Power stays Off until a separate start, which then
        // answers Done.
        Assert.Equal(VirtualServerPowerState.Off, await _panel.PowerAsync(1));
        Assert.Equal(PanelOperationOutcome.Done, (await _panel.Provider.StartServerAsync(_panel.Account(1), default)).Outcome);
    }

    [Fact]
    public async Task TerminateServer_stops_cancels_and_removes_the_stored_secrets()
    {
        await _panel.CreateAsync(Panel.Order(1, key: "ssh-ed25519 AAAAC3Nza user@host"));

        var terminated = await _panel.Provider.TerminateServerAsync(new PanelTerminateContext(Panel.Server, _panel.Service(1)), default);

        Assert.Equal(PanelOperationOutcome.Done, terminated.Outcome);
        // The instance still reads as Off after termination. It is cancelled rather than deleted,
        // so GetInstanceAsync below can still find it and read its CancelDate.
        Assert.Equal(VirtualServerPowerState.Off, await _panel.PowerAsync(1));
        var api = _panel.Api();
        Assert.Empty((await api.FindSecretsAsync(ContaboSecretNames.RootPassword(1), default)).Value);
        Assert.Empty((await api.FindSecretsAsync(ContaboSecretNames.SshKey(1), default)).Value);
        // The reference is parsed back to an id here so the instance can be read directly from the
        // API, outside the provider.
        var instance = (await api.GetInstanceAsync(ContaboReferences.Parse(_panel.Service(1).ProvisioningRef)!.Value, default)).Value;
        Assert.NotNull(instance.CancelDate);
    }

    [Fact]
    public async Task TerminateOrScheduleServer_answers_the_removal_date_and_AlreadyDone_the_second_time()
    {
        await _panel.CreateAsync(Panel.Order(1));
        var context = new PanelTerminateContext(Panel.Server, _panel.Service(1));

        // The same context is sent twice. The second call must answer AlreadyDone and repeat the
        // first call's removal date, so a retried termination reports a date the same way.
        var first = await _panel.Provider.TerminateOrScheduleServerAsync(context, default);
        var second = await _panel.Provider.TerminateOrScheduleServerAsync(context, default);

        Assert.Equal(PanelOperationOutcome.Done, first.Outcome);
        // RemovalAt must lie in the future, which shows the instance is scheduled for removal
        // rather than already gone.
        Assert.True(first.Value!.RemovalAt > DateTimeOffset.UtcNow);
        Assert.Equal(PanelOperationOutcome.AlreadyDone, second.Outcome);
        Assert.Equal(first.Value, second.Value);
    }

    [Fact]
    public async Task RebuildServer_reinstalls_with_a_new_password_secret_and_is_refused_while_suspended()
    {
        await _panel.CreateAsync(Panel.Order(1));
        // The rebuild changes the image from Linux to Windows, sets a new password and passes no
        // SSH key.
        var rebuild = new VirtualServerRebuildContext(Panel.Server, _panel.Service(1), Panel.Windows, "Other-pass2", null);

        var rebuilt = await _panel.Provider.RebuildServerAsync(rebuild, default);

        Assert.Equal(PanelOperationOutcome.Done, rebuilt.Outcome);
        Assert.Equal(VirtualServerPowerState.On, await _panel.PowerAsync(1));
        // Still exactly one root password secret: the rebuild must reuse the existing secret name
        // rather than add a second secret.
        Assert.Single((await _panel.Api().FindSecretsAsync(ContaboSecretNames.RootPassword(1), default)).Value);
        await _panel.Provider.SuspendServerAsync(new PanelSuspendContext(Panel.Server, _panel.Service(1)), default);
        // The same rebuild context is reused after the suspend, so the change in outcome to
        // SuspendedElsewhere comes only from the suspend mark.
        Assert.Equal(PanelRefusalReason.SuspendedElsewhere, (await _panel.Provider.RebuildServerAsync(rebuild, default)).Reason);
    }

    [Fact]
    public async Task ChangePlan_is_AlreadyDone_for_the_current_product_and_NotSupported_otherwise()
    {
        // The order uses plan V154 instead of the default V153, so both calls below are compared
        // against V154.
        await _panel.CreateAsync(Panel.Order(1, plan: "V154"));

        // Asking for the current product answers AlreadyDone. Any other product, here V155,
        // answers NotSupported, because a plan change is never carried out.
        Assert.Equal(PanelActionResult.AlreadyDone(), await _panel.Provider.ChangePlanAsync(
            new PanelChangePackageContext(Panel.Server, _panel.Service(1), new PanelPackage("V154")), default));
        Assert.Equal(PanelActionResult.NotSupported(), await _panel.Provider.ChangePlanAsync(
            new PanelChangePackageContext(Panel.Server, _panel.Service(1), new PanelPackage("V155")), default));
    }

    [Fact]
    public async Task ResetRootPassword_saves_the_password_and_refuses_one_Contabo_rejects_as_weak()
    {
        await _panel.CreateAsync(Panel.Order(1));

        // Two resets run in a row on the same service: a strong password is accepted and the
        // five-character one is refused.
        var reset = await _panel.Provider.ResetRootPasswordAsync(new PanelChangePasswordContext(Panel.Server, _panel.Service(1), "Third-pass3"), default);
        var weak = await _panel.Provider.ResetRootPasswordAsync(new PanelChangePasswordContext(Panel.Server, _panel.Service(1), "short"), default);

        Assert.Equal(PanelOperationOutcome.Done, reset.Outcome);
        // The accepted reset must have reached the instance's resetPassword action path, as seen
        // in the requests the relay recorded.
        Assert.Contains(_panel.Relay.Requests, request => request.RequestUri!.AbsolutePath.EndsWith("/actions/resetPassword"));
        Assert.Equal(PanelRefusalReason.WeakPassword, weak.Reason);
    }

    [Fact]
    public async Task CreateConsoleSession_is_refused()
    {
        // No server is ordered first. The console job is refused as NotApplicable whatever the
        // service, without looking for an instance.
        var console = await _panel.Provider.CreateConsoleSessionAsync(_panel.Account(1), default);

        Assert.Equal(PanelOperationOutcome.Refused, console.Outcome);
        Assert.Equal(PanelRefusalReason.NotApplicable, console.Reason);
    }

    [Fact]
    public async Task GetServerUsage_reports_the_power_state_and_sizes_Contabo_reports()
    {
        await _panel.CreateAsync(Panel.Order(1, plan: "V153"));

        var usage = (await _panel.Provider.GetServerUsageAsync(_panel.Account(1), default)).Value!;

        Assert.Equal(VirtualServerPowerState.On, usage.PowerState);
        // For V153 the expected sizes are 4 cores, 8L << 30 = 8,589,934,592 bytes of memory and
        // 100L << 30 = 107,374,182,400 bytes of disk.
        Assert.Equal(4, usage.CpuCores);
        Assert.Equal(8L << 30, usage.MemoryBytes);
        Assert.Equal(100L << 30, usage.DiskBytes);
        // Service 2 was never ordered, so Panel.Service gives it a null reference and usage
        // answers NotFound.
        Assert.Equal(PanelOperationOutcome.NotFound, (await _panel.Provider.GetServerUsageAsync(_panel.Account(2), default)).Outcome);
    }

    [Fact]
    public async Task ListImages_answers_Contabos_catalog()
    {
        var images = await _panel.Provider.ListImagesAsync(new VirtualServerCatalogContext(Panel.Server), default);

        Assert.Equal(PanelOperationOutcome.Done, images.Outcome);
        // The catalog entry must match id, name and OS exactly, as record equality compares all
        // three.
        Assert.Contains(new VirtualServerImage(Panel.Windows, "windows-server-2022-se", "Windows"), images.Value!);
    }

    [Fact]
    public async Task ListPlans_answers_the_fixed_plan_table_without_a_call()
    {
        var plans = await _panel.Provider.ListPlansAsync(new VirtualServerCatalogContext(Panel.Server), default);

        // The answer is the fixed ContaboPlans.All table, and the relay must have seen no request,
        // not even a sign-in.
        Assert.Equal(ContaboPlans.All, plans.Value);
        Assert.Empty(_panel.Relay.Requests);
    }

    [Fact]
    public async Task ListLocations_answers_the_offered_regions_that_host_servers()
    {
        var locations = await _panel.Provider.ListLocationsAsync(new VirtualServerCatalogContext(Panel.Server), default);

        // The region ids must come back in exactly this order.
        Assert.Equal(["EU", "US-central", "US-east", "SIN", "UK"], locations.Value!.Select(location => location.Id));
    }

    [Fact]
    public async Task TestServerConnection_connects_and_tells_a_refused_sign_in_apart()
    {
        var connected = await _panel.Provider.TestServerConnectionAsync(new PanelTestConnectionContext(Panel.Server), default);
        var refused = await _panel.Provider.TestServerConnectionAsync(
            new PanelTestConnectionContext(Panel.Server with { Password = "wrong" }), default);

        Assert.Equal(PanelConnectionOutcome.Connected, connected.Outcome);
        Assert.Equal(PanelConnectionOutcome.CredentialsRejected, refused.Outcome);
    }

    [Fact]
    public async Task ListServers_answers_the_accounts_instances_as_panel_accounts()
    {
        await _panel.CreateAsync(Panel.Order(1, name: "web-1"));
        await _panel.CreateAsync(Panel.Order(2, name: "db-1", plan: "V154"));
        // Stopping service 2 makes the two listed power states differ, so the listing must report
        // each instance's own state.
        await _panel.Provider.StopServerAsync(_panel.Account(2), default);

        var listed = await _panel.Provider.ListServersAsync(new PanelListAccountsContext(Panel.Server, null), default);

        Assert.Equal(PanelOperationOutcome.Done, listed.Outcome);
        // Two instances fit on one page, so no next cursor is given.
        Assert.Null(listed.NextCursor);
        Assert.Equal(
            [(_panel.Service(1).ProvisioningRef!, "web-1", "V153", VirtualServerPowerState.On), (_panel.Service(2).ProvisioningRef!, "db-1", "V154", VirtualServerPowerState.Off)],
            listed.Accounts.Select(account => (account.ProvisioningRef, account.Name, account.Plan, account.PowerState)));
    }

    /// <summary>
    /// Each connection differs from Panel.Server in exactly one field, so each row tests a single
    /// reason for refusing it.
    /// </summary>
    public static TheoryData<PanelServerConnection> UnusableConnections => new()
    {
        Panel.Server with { UseSsl = false },
        Panel.Server with { Hostname = "api.example.com" },
        Panel.Server with { Port = 8443 },
        Panel.Server with { ApiToken = " client-secret" },
        Panel.Server with { Username = null },
    };

    [Theory]
    [MemberData(nameof(UnusableConnections))]
    public async Task Every_job_refuses_without_a_call_when_the_connection_is_unusable(PanelServerConnection server)
    {
        var provider = _panel.Provider;
        // The reference "200001" is never looked up, because every job must refuse before it makes
        // a request.
        var account = new PanelAccountContext(server, new PanelService(1, "200001"));
        var catalog = new VirtualServerCatalogContext(server);

        Assert.Equal(PanelConnectionOutcome.ProviderRefused, (await provider.TestServerConnectionAsync(new PanelTestConnectionContext(server), default)).Outcome);
        Assert.Equal(PanelRefusalReason.ProviderRefused, (await provider.CreateServerAsync(Panel.Order(1) with { Server = server }, default)).Reason);
        Assert.Equal(PanelRefusalReason.ProviderRefused, (await provider.StartServerAsync(account, default)).Reason);
        Assert.Equal(PanelRefusalReason.ProviderRefused, (await provider.GetServerUsageAsync(account, default)).Reason);
        Assert.Equal(PanelRefusalReason.ProviderRefused, (await provider.ListLocationsAsync(catalog, default)).Reason);
        Assert.Equal(PanelRefusalReason.ProviderRefused, (await provider.ListServersAsync(new PanelListAccountsContext(server, null), default)).Reason);
        // No job may reach the relay, which means no sign-in and no API call for any unusable
        // connection.
        Assert.Empty(_panel.Relay.Requests);
    }
}
