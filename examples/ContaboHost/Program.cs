// Does the panel's part for trying the plug-in: builds ContaboProvisioningProvider on the stand-ins (the Contabo
// API stand-in, an in-memory plug-in store), then reads one job a line from standard input and prints each answer.
using System.Collections;
using ContaboCloud;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.Contabo.Application;

// The command line supplies the provider's configuration. It also supplies, through --account-id,
// --api-token, --username and --password, the credentials the server connection below sends.
var configuration = new ConfigurationBuilder().AddCommandLine(args).Build();
// Every log level goes to standard error, so standard output carries only one answer line per job.
using var logging = LoggerFactory.Create(builder =>
    builder.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));

// The stand-in's account signs in with these; --account-id, --api-token, --username and --password give others.
var cloud = new ContaboCloudHandler("panel-client", "panel-client-secret", "api-user@example.com", "api-password");
// The provider reaches the in-memory account through ContaboCloudTransport, so each run starts
// with no instances and no secrets.
var provider = new ContaboProvisioningProvider(
    configuration,
    logging.CreateLogger<ContaboProvisioningProvider>(),
    new ContaboCloudTransport(cloud),
    new InMemoryPluginStore());
// The defaults equal the credentials the account was built with. Passing a different value changes
// only what is sent, so sign-in is then refused.
var server = new PanelServerConnection(
    "api.contabo.com",
    null,
    UseSsl: true,
    configuration["account-id"] ?? "panel-client",
    configuration["api-token"] ?? "panel-client-secret",
    configuration["username"] ?? "api-user@example.com",
    configuration["password"] ?? "api-password");
var catalog = new VirtualServerCatalogContext(server);
// Maps a service number to the provisioning reference its create returned (see Keep). A service
// not created in this run looks up null.
var references = new Dictionary<int, string>();
var ct = CancellationToken.None;

while (Console.ReadLine() is { } line)
{
    // Everything after the first " -- " is the key and may hold spaces. For example, "create 1 web
    // V153 img secret123 -- ssh-ed25519 AAAA me" gives the key "ssh-ed25519 AAAA me".
    var parts = line.Split(" -- ", 2);
    var key = parts.Length > 1 ? parts[1] : null;
    var words = parts[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }

    // Parses the second word each time it is called, so that word must be an integer. Only jobs
    // that take a service number call it.
    PanelService Service() =>
        new(int.Parse(words[1]), references.GetValueOrDefault(int.Parse(words[1])));
    PanelAccountContext Account() => new(server, Service());

    // The list patterns fix the word count: "start 1" matches, while "start" or "start 1 x" falls
    // through to unknown job. Create needs six words and also passes on a seventh if there is one.
    Console.WriteLine(words switch
    {
        ["test"] => (await provider.TestServerConnectionAsync(new PanelTestConnectionContext(server), ct)).Outcome.ToString(),
        ["plans"] => Answer(await provider.ListPlansAsync(catalog, ct)),
        ["locations"] => Answer(await provider.ListLocationsAsync(catalog, ct)),
        ["images"] => Answer(await provider.ListImagesAsync(catalog, ct)),
        ["list", ..] => Show(await provider.ListServersAsync(new PanelListAccountsContext(server, words.ElementAtOrDefault(1)), ct)),
        ["create", _, var name, var plan, var image, var password, ..] => Answer(Keep(int.Parse(words[1]), await provider.CreateServerAsync(
            new VirtualServerCreateContext(server, Service(), name, new VirtualServerPlan(plan, null, null, null), image,
                words.ElementAtOrDefault(6), password, key), ct))),
        ["start", _] => Show(await provider.StartServerAsync(Account(), ct)),
        ["stop", _] => Show(await provider.StopServerAsync(Account(), ct)),
        ["reboot", _] => Show(await provider.RebootServerAsync(Account(), ct)),
        ["suspend", _] => Show(await provider.SuspendServerAsync(new PanelSuspendContext(server, Service()), ct)),
        ["unsuspend", _] => Show(await provider.UnsuspendServerAsync(Account(), ct)),
        ["terminate", _] => Show(await provider.TerminateServerAsync(new PanelTerminateContext(server, Service()), ct)),
        ["schedule-terminate", _] => Answer(await provider.TerminateOrScheduleServerAsync(new PanelTerminateContext(server, Service()), ct)),
        ["usage", _] => Answer(await provider.GetServerUsageAsync(Account(), ct)),
        ["console", _] => Answer(await provider.CreateConsoleSessionAsync(Account(), ct)),
        ["rebuild", _, var image, var password] => Answer(await provider.RebuildServerAsync(
            new VirtualServerRebuildContext(server, Service(), image, password, key), ct)),
        ["change-plan", _, var plan] => Show(await provider.ChangePlanAsync(
            new PanelChangePackageContext(server, Service(), new PanelPackage(plan)), ct)),
        ["reset-password", _, var password] => Answer(await provider.ResetRootPasswordAsync(
            new PanelChangePasswordContext(server, Service(), password), ct)),
        _ => "unknown job: " + line,
    });
}

// Like the panel, keeps the reference a create answered for its service.
ValueResult<VirtualServerInstance, PanelRefusalReason> Keep(int service, ValueResult<VirtualServerInstance, PanelRefusalReason> created)
{
    // Only a create that returned an instance records its reference. A refused create leaves any
    // earlier reference for that service in place.
    if (created.Value is { } instance)
    {
        references[service] = instance.ProvisioningRef;
    }

    return created;
}

// Prints outcome, reason and value in that order, with "-" for a missing value.
static string Answer<T>(ValueResult<T, PanelRefusalReason> result) where T : class =>
    $"{result.Outcome} {result.Reason} {Show(result.Value)}";

// Recurses into lists and list results. Strings are kept out of the IEnumerable case so they print
// whole rather than character by character.
static string Show(object? answer) => answer switch
{
    null => "-",
    PanelActionResult result => $"{result.Outcome} {result.Reason}",
    PanelAccountListResult result => $"{result.Outcome} {result.Reason} {Show(result.Accounts)} next={result.NextCursor}",
    IEnumerable items and not string => "[" + string.Join(", ", items.Cast<object>().Select(Show)) + "]",
    _ => answer.ToString() ?? "-",
};
