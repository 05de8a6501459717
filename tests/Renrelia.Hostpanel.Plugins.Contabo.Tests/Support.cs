/*
 * Test scaffolding that builds ContaboProvisioningProvider the way the host does, over in-memory
 * configuration, a null logger, an in-memory plug-in store and an HTTP transport. Every request
 * passes through Relay, which records it and either answers it with a fixed status or forwards it
 * to ContaboCloudHandler. Panel keeps the provisioning reference of each service it ordered.
 * Panel.Api opens a second client over the same Relay, so tests can inspect state and every
 * request is still recorded. ForwardingApi passes each call to an inner IContaboApi, and a test
 * overrides only the calls it marks virtual.
 */
using System.Net;
using ContaboCloud;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.Contabo.Application;
using Renrelia.Hostpanel.Plugins.Contabo.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Contabo.Domain;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Contabo.Infrastructure;
using Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.Contabo.Tests;

/// <summary>The provider joined as the panel joins it, on the Contabo stand-in; keeps each service's reference.</summary>
internal sealed class Panel
{
    public const string Linux = "6f1c2a8e-3b4d-4c5e-9f60-7a8b9c0d1e2f";
    public const string Windows = "c3d4e5f6-a7b8-4c9d-8e0f-1a2b3c4d5e6f";

    /// <summary>
    /// These credentials match the ones Cloud is built with below, so sign-in succeeds. No port is
    /// given, and SSL is on.
    /// </summary>
    public static readonly PanelServerConnection Server =
        new("api.contabo.com", null, true, "client", "client-secret", "user", "user-password");

    /// <summary>
    /// Maps a service id to the reference its last successful order returned. Services never
    /// ordered are absent from it.
    /// </summary>
    private readonly Dictionary<int, string> _references = [];

    public Panel(string? region = null, string? period = null)
    {
        // A null setting is kept as a key with a null value, which reads the same as leaving the
        // setting unset.
        var settings = new Dictionary<string, string?> { ["region"] = region, ["period"] = period };
        // Cloud's property initializer runs before the constructor body, so the inner handler
        // already exists when Relay is built here.
        Relay = new Relay { InnerHandler = Cloud };
        Provider = new ContaboProvisioningProvider(
            new ConfigurationBuilder().AddInMemoryCollection(settings).Build(),
            NullLogger<ContaboProvisioningProvider>.Instance,
            new ContaboCloudTransport(Relay),
            new InMemoryPluginStore());
    }

    public ContaboCloudHandler Cloud { get; } = new("client", "client-secret", "user", "user-password");

    public Relay Relay { get; }

    public ContaboProvisioningProvider Provider { get; }

    /// <summary>
    /// A service that was never ordered gets a null reference, which jobs answer as NotFound.
    /// </summary>
    public PanelService Service(int id) => new(id, _references.GetValueOrDefault(id));

    public PanelAccountContext Account(int id) => new(Server, Service(id));

    public static VirtualServerCreateContext Order(
        int id, string name = "web-1", string plan = "V153", string image = Linux, string? location = null,
        string password = "Secret-pass1", string? key = null) =>
        new(Server, new PanelService(id, null), name, new VirtualServerPlan(plan, null, null, null), image, location, password, key);

    public async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateAsync(VirtualServerCreateContext order)
    {
        var created = await Provider.CreateServerAsync(order, default);
        // AlreadyDone answers also carry a value, so a repeated order also records its reference.
        if (created.Value is { } instance)
        {
            _references[order.Service.ServiceId] = instance.ProvisioningRef;
        }

        return created;
    }

    /// <summary>
    /// Null when usage has no value, as for a service with no instance.
    /// </summary>
    public async Task<VirtualServerPowerState?> PowerAsync(int id) =>
        (await Provider.GetServerUsageAsync(Account(id), default)).Value?.PowerState;

    /// <summary>The plug-in's own API client on the same account, for reading what a job left behind.</summary>
    public IContaboApi Api(TimeProvider? time = null) => new ContaboApiClient(
        new HttpClient(Relay, disposeHandler: false), ContaboEndpoint.TryCreate(Server)!, time ?? TimeProvider.System,
        NullLogger.Instance, ContaboLimits.Default, new ContaboTokenCache());
}

/// <summary>Passes requests on to the stand-in, records them, and answers instead where <see cref="Answer"/> does.</summary>
internal sealed class Relay : DelegatingHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    /// <summary>
    /// When this returns a status, the request is answered at once with that status and a JSON body
    /// carrying the same code. When it returns null or is unset, the request goes on to the inner
    /// handler.
    /// </summary>
    public Func<HttpRequestMessage, HttpStatusCode?>? Answer { get; set; }

    /// <summary>
    /// Counts only recorded requests whose URI host is exactly the given host.
    /// </summary>
    public int To(string host) => Requests.Count(request => request.RequestUri!.Host == host);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Every request is recorded first, including the ones answered locally.
        Requests.Add(request);
        return Answer?.Invoke(request) is { } status
            ? Task.FromResult(new HttpResponseMessage(status)
            {
                RequestMessage = request,
                Content = new StringContent($"{{\"statusCode\":{(int)status}}}"),
            })
            : base.SendAsync(request, ct);
    }
}

/// <summary>An API that passes every call on, so that a test can change one of them.</summary>
internal class ForwardingApi(IContaboApi inner) : IContaboApi
{
    /// <summary>
    /// Only the calls that a test changes are virtual. The others always forward to the inner API.
    /// </summary>
    public virtual Task<ContaboResult<ContaboInstance>> GetInstanceAsync(long id, CancellationToken ct) => inner.GetInstanceAsync(id, ct);

    public Task<ContaboResult<IReadOnlyList<ContaboInstance>>> FindInstancesAsync(string displayName, CancellationToken ct) => inner.FindInstancesAsync(displayName, ct);

    public virtual Task<ContaboResult<ContaboPage<ContaboInstance>>> ListInstancesAsync(int page, int size, CancellationToken ct) => inner.ListInstancesAsync(page, size, ct);

    public Task<ContaboResult<ContaboId>> CreateInstanceAsync(ContaboNewInstance instance, CancellationToken ct) => inner.CreateInstanceAsync(instance, ct);

    public Task<ContaboResult> ReinstallAsync(long id, ContaboInstallation installation, CancellationToken ct) => inner.ReinstallAsync(id, installation, ct);

    public Task<ContaboResult> ResetPasswordAsync(long id, long passwordSecretId, CancellationToken ct) => inner.ResetPasswordAsync(id, passwordSecretId, ct);

    public virtual Task<ContaboResult> PowerAsync(long id, ContaboPowerAction action, CancellationToken ct) => inner.PowerAsync(id, action, ct);

    public Task<ContaboResult<ContaboCancellation>> CancelAsync(long id, CancellationToken ct) => inner.CancelAsync(id, ct);

    public Task<ContaboResult<ContaboImage>> GetImageAsync(string imageId, CancellationToken ct) => inner.GetImageAsync(imageId, ct);

    public virtual Task<ContaboResult<IReadOnlyList<ContaboImage>>> ListImagesAsync(CancellationToken ct) => inner.ListImagesAsync(ct);

    public Task<ContaboResult<IReadOnlyList<ContaboDataCenter>>> ListDataCentersAsync(CancellationToken ct) => inner.ListDataCentersAsync(ct);

    public virtual Task<ContaboResult<IReadOnlyList<ContaboId>>> FindSecretsAsync(string name, CancellationToken ct) => inner.FindSecretsAsync(name, ct);

    public Task<ContaboResult<ContaboId>> CreateSecretAsync(string name, ContaboSecretKind kind, string value, CancellationToken ct) => inner.CreateSecretAsync(name, kind, value, ct);

    public Task<ContaboResult> UpdateSecretAsync(long id, string value, CancellationToken ct) => inner.UpdateSecretAsync(id, value, ct);

    public virtual Task<ContaboResult> DeleteSecretAsync(long id, CancellationToken ct) => inner.DeleteSecretAsync(id, ct);
}
