// Stands in for Contabo's HTTP API (api.contabo.com) and its token service (auth.contabo.com): one in-memory
// account behind an HttpMessageHandler, serving the requests the plug-in makes. Every answer is computed from the
// account's state and the request.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ContaboCloud;

/// <summary>An in-memory Contabo account that answers the plug-in's HTTP requests.</summary>
public sealed class ContaboCloudHandler : HttpMessageHandler
{
    private const string ApiHost = "api.contabo.com";
    private const string AuthHost = "auth.contabo.com";
    private const string TokenPath = "/auth/realms/contabo/protocol/openid-connect/token";
    private const int TokenSeconds = 300;
    private const int MinPasswordLength = 8;

    /// <summary>The public image catalog: id, name, OS type.</summary>
    private static readonly (string Id, string Name, string OsType)[] Images =
    [
        ("6f1c2a8e-3b4d-4c5e-9f60-7a8b9c0d1e2f", "ubuntu-24.04", "Linux"),
        ("0a9b8c7d-6e5f-4a3b-8c2d-1e0f9a8b7c6d", "debian-12", "Linux"),
        ("c3d4e5f6-a7b8-4c9d-8e0f-1a2b3c4d5e6f", "windows-server-2022-se", "Windows"),
    ];

    /// <summary>The data centres: region slug, region name, capabilities.</summary>
    private static readonly (string Slug, string Name, string[] Capabilities)[] DataCenters =
    [
        ("EU", "European Union", ["VPS", "VDS", "ObjectStorage"]),
        ("US-central", "United States (Central)", ["VPS", "VDS"]),
        ("US-east", "United States (East)", ["VPS"]),
        ("SIN", "Asia (Singapore)", ["VDS"]),
        ("UK", "United Kingdom", ["VPS"]),
        ("JPN", "Asia (Japan)", ["ObjectStorage"]),
    ];

    /// <summary>The products an instance can be ordered on: cores, RAM and disk in gigabytes.</summary>
    private static readonly Dictionary<string, (int Cores, int RamGb, int DiskGb)> Products = new(StringComparer.Ordinal)
    {
        ["V153"] = (4, 8, 100), ["V154"] = (4, 8, 200), ["V155"] = (6, 12, 300), ["V156"] = (6, 12, 400),
        ["V157"] = (8, 24, 500), ["V158"] = (8, 24, 600), ["V159"] = (4, 8, 150), ["V160"] = (6, 12, 300),
        ["V161"] = (8, 24, 450), ["V162"] = (10, 48, 600), ["V163"] = (12, 64, 750), ["V164"] = (18, 96, 900),
        ["V8"] = (3, 24, 180), ["V9"] = (4, 32, 240), ["V10"] = (6, 48, 360), ["V11"] = (8, 64, 480),
        ["V16"] = (12, 128, 720),
    };

    private readonly object _gate = new();
    private readonly string[] _credentials;
    private readonly TimeProvider _time;
    private readonly Dictionary<string, DateTimeOffset> _tokens = new(StringComparer.Ordinal);
    private readonly SortedDictionary<long, Instance> _instances = [];
    private readonly SortedDictionary<long, Secret> _secrets = [];
    private long _lastInstanceId = 200_000;
    private long _lastSecretId;

    /// <summary>An account that signs in only with these four credentials.</summary>
    public ContaboCloudHandler(string clientId, string clientSecret, string username, string password, TimeProvider? time = null)
    {
        _credentials = [clientId, clientSecret, username, password];
        _time = time ?? TimeProvider.System;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var text = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        HttpResponseMessage response;
        lock (_gate)
        {
            response = Answer(request, text);
        }

        response.RequestMessage = request;
        return response;
    }

    private HttpResponseMessage Answer(HttpRequestMessage request, string text)
    {
        var uri = request.RequestUri!;
        if (uri.Host == AuthHost && uri.AbsolutePath == TokenPath && request.Method == HttpMethod.Post)
        {
            return Token(text);
        }

        if (uri.Host != ApiHost)
        {
            return Error(HttpStatusCode.NotFound, "no such host");
        }

        if (request.Headers.Authorization is not { Scheme: "Bearer", Parameter: { } token }
            || !_tokens.TryGetValue(token, out var until) || until <= _time.GetUtcNow())
        {
            return Error(HttpStatusCode.Unauthorized, "a valid bearer token is required");
        }

        var query = Query(uri);
        var path = uri.AbsolutePath.Trim('/').Split('/');
        JsonObject? body;
        try
        {
            body = text.Length == 0 ? null : JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return Error(HttpStatusCode.BadRequest, "the body is not JSON");
        }

        // Only these routes are served. Any other part of Contabo's API, such as its snapshot or
        // tag endpoints, gets 404 "no such route" here.
        return (request.Method.Method, path) switch
        {
            ("GET", ["v1", "compute", "instances"]) => Page(
                _instances.Values.Where(i => query.GetValueOrDefault("displayName") is not { } name || i.DisplayName == name)
                    .Select(InstanceJson), query),
            ("POST", ["v1", "compute", "instances"]) => CreateInstance(body),
            ("GET", ["v1", "compute", "instances", var id]) =>
                WithInstance(id, instance => Data(HttpStatusCode.OK, InstanceJson(instance))),
            ("PUT", ["v1", "compute", "instances", var id]) => WithInstance(id, instance => Reinstall(instance, body)),
            ("POST", ["v1", "compute", "instances", var id, "actions", var action]) =>
                WithInstance(id, instance => Act(instance, action, body)),
            ("POST", ["v1", "compute", "instances", var id, "cancel"]) => WithInstance(id, Cancel),
            ("GET", ["v1", "compute", "images"]) => Page(Images.Select(ImageJson), query),
            ("GET", ["v1", "compute", "images", var id]) => Images.FirstOrDefault(i => i.Id == id) is { Id: not null } image
                ? Data(HttpStatusCode.OK, ImageJson(image))
                : Error(HttpStatusCode.NotFound, "image not found"),
            ("GET", ["v1", "data-centers"]) => Page(DataCenters.Select(centre => new JsonObject
            {
                ["regionSlug"] = centre.Slug,
                ["regionName"] = centre.Name,
                ["capabilities"] = new JsonArray([.. centre.Capabilities.Select(c => JsonValue.Create(c))]),
            }), query),
            ("GET", ["v1", "secrets"]) => Page(
                _secrets.Values.Where(s => query.GetValueOrDefault("name") is not { } name || s.Name == name)
                    .Select(SecretJson), query),
            ("POST", ["v1", "secrets"]) => CreateSecret(body),
            ("PATCH", ["v1", "secrets", var id]) => WithSecret(id, secret => UpdateSecret(secret, body)),
            ("DELETE", ["v1", "secrets", var id]) => WithSecret(id, secret =>
            {
                _secrets.Remove(secret.Id);
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }),
            _ => Error(HttpStatusCode.NotFound, "no such route"),
        };
    }

    private HttpResponseMessage Token(string text)
    {
        var form = Pairs(text);
        string[] given =
        [
            form.GetValueOrDefault("client_id", ""), form.GetValueOrDefault("client_secret", ""),
            form.GetValueOrDefault("username", ""), form.GetValueOrDefault("password", ""),
        ];
        if (form.GetValueOrDefault("grant_type") != "password" || !given.SequenceEqual(_credentials, StringComparer.Ordinal))
        {
            return Json(HttpStatusCode.Unauthorized, new JsonObject { ["error"] = "invalid_grant" });
        }

        var token = Guid.NewGuid().ToString("N");
        _tokens[token] = _time.GetUtcNow().AddSeconds(TokenSeconds);
        return Json(HttpStatusCode.OK, new JsonObject { ["access_token"] = token, ["expires_in"] = TokenSeconds });
    }

    private HttpResponseMessage CreateInstance(JsonObject? body)
    {
        var product = Text(body, "productId");
        var region = Text(body, "region");
        var period = body?["period"]?.GetValue<int>();
        var problem = InstallProblem(body)
            ?? (product is null || !Products.ContainsKey(product) ? "unknown productId" : null)
            ?? (!DataCenters.Any(c => c.Slug == region && c.Capabilities.Intersect(["VPS", "VDS"]).Any()) ? "unknown region" : null)
            ?? (period is not (1 or 12 or 24) ? "period must be 1, 12 or 24" : null)
            ?? (string.IsNullOrEmpty(Text(body, "displayName")) ? "displayName is required" : null);
        if (problem is not null)
        {
            return Error(HttpStatusCode.BadRequest, problem);
        }

        var id = ++_lastInstanceId;
        _instances[id] = new Instance(id, Text(body, "displayName")!, product!, region!, period!.Value,
            DateOnly.FromDateTime(_time.GetUtcNow().UtcDateTime))
        {
            ImageId = Text(body, "imageId")!,
        };
        return Data(HttpStatusCode.Created, new JsonObject { ["instanceId"] = id, ["status"] = "running" });
    }

    private HttpResponseMessage Reinstall(Instance instance, JsonObject? body)
    {
        if (InstallProblem(body) is { } problem)
        {
            return Error(HttpStatusCode.BadRequest, problem);
        }

        instance.ImageId = Text(body, "imageId")!;
        instance.Status = "running";
        return Data(HttpStatusCode.OK, InstanceJson(instance));
    }

    /// <summary>What is wrong with an install's image, root password secret and SSH key secrets, or null.</summary>
    private string? InstallProblem(JsonObject? body)
    {
        if (!Images.Any(image => image.Id == Text(body, "imageId")))
        {
            return "unknown imageId";
        }

        if (!IsSecret(body?["rootPassword"], "password"))
        {
            return "rootPassword must name a password secret";
        }

        return body!["sshKeys"] is JsonArray keys && !keys.All(key => IsSecret(key, "ssh"))
            ? "sshKeys must name ssh secrets"
            : null;
    }

    private HttpResponseMessage Act(Instance instance, string action, JsonObject? body)
    {
        switch (action)
        {
            case "start" or "restart":
                instance.Status = "running";
                break;
            case "stop":
                instance.Status = "stopped";
                break;
            case "resetPassword":
                if (!IsSecret(body?["rootPassword"], "password"))
                {
                    return Error(HttpStatusCode.BadRequest, "rootPassword must name a password secret");
                }

                break;
            // Contabo's other instance actions, such as shutdown and rescue, get 404 here.
            default:
                return Error(HttpStatusCode.NotFound, "no such action");
        }

        return Data(HttpStatusCode.Created, new JsonObject { ["instanceId"] = instance.Id, ["action"] = action });
    }

    /// <summary>Cancels the contract at the end of its current period.</summary>
    private HttpResponseMessage Cancel(Instance instance)
    {
        if (instance.CancelDate is null)
        {
            var today = DateOnly.FromDateTime(_time.GetUtcNow().UtcDateTime);
            var end = instance.Ordered.AddMonths(instance.PeriodMonths);
            while (end <= today)
            {
                end = end.AddMonths(instance.PeriodMonths);
            }

            instance.CancelDate = end;
        }

        return Data(HttpStatusCode.OK, new JsonObject { ["instanceId"] = instance.Id, ["cancelDate"] = DateText(instance.CancelDate) });
    }

    private HttpResponseMessage CreateSecret(JsonObject? body)
    {
        var name = Text(body, "name");
        var type = Text(body, "type");
        var problem = string.IsNullOrEmpty(name) ? "name is required"
            : type is not ("password" or "ssh") ? "type must be password or ssh"
            : ValueProblem(type, Text(body, "value"));
        if (problem is not null)
        {
            return Error(HttpStatusCode.BadRequest, problem);
        }

        var secret = new Secret(++_lastSecretId, name!, type!, Text(body, "value")!);
        _secrets[secret.Id] = secret;
        return Data(HttpStatusCode.Created, SecretJson(secret));
    }

    private HttpResponseMessage UpdateSecret(Secret secret, JsonObject? body)
    {
        if (ValueProblem(secret.Type, Text(body, "value")) is { } problem)
        {
            return Error(HttpStatusCode.BadRequest, problem);
        }

        secret.Value = Text(body, "value")!;
        return Data(HttpStatusCode.OK, SecretJson(secret));
    }

    private bool IsSecret(JsonNode? id, string type) =>
        id?.GetValue<long>() is { } key && _secrets.TryGetValue(key, out var secret) && secret.Type == type;

    private static string? ValueProblem(string type, string? value) =>
        string.IsNullOrEmpty(value) ? "value is required"
        : type == "password" && value.Length < MinPasswordLength ? "the password is too weak"
        : null;

    private HttpResponseMessage WithInstance(string id, Func<Instance, HttpResponseMessage> answer) =>
        long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var key) && _instances.TryGetValue(key, out var instance)
            ? answer(instance)
            : Error(HttpStatusCode.NotFound, "instance not found");

    private HttpResponseMessage WithSecret(string id, Func<Secret, HttpResponseMessage> answer) =>
        long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var key) && _secrets.TryGetValue(key, out var secret)
            ? answer(secret)
            : Error(HttpStatusCode.NotFound, "secret not found");

    private static JsonObject InstanceJson(Instance instance)
    {
        var product = Products[instance.ProductId];
        return new JsonObject
        {
            ["instanceId"] = instance.Id,
            ["displayName"] = instance.DisplayName,
            ["productId"] = instance.ProductId,
            ["region"] = instance.Region,
            ["imageId"] = instance.ImageId,
            ["status"] = instance.Status,
            ["ipConfig"] = new JsonObject
            {
                ["v4"] = new JsonObject { ["ip"] = $"192.0.2.{instance.Id % 250 + 1}" },
                ["v6"] = new JsonObject { ["ip"] = $"2001:db8::{instance.Id:x}" },
            },
            ["cpuCores"] = product.Cores,
            ["ramMb"] = product.RamGb * 1024,
            ["diskMb"] = product.DiskGb * 1024,
            ["cancelDate"] = DateText(instance.CancelDate),
        };
    }

    private static JsonObject ImageJson((string Id, string Name, string OsType) image) =>
        new() { ["imageId"] = image.Id, ["name"] = image.Name, ["osType"] = image.OsType };

    private static JsonObject SecretJson(Secret secret) =>
        new() { ["secretId"] = secret.Id, ["name"] = secret.Name, ["type"] = secret.Type };

    /// <summary>The page the query asks for (page from 1, size 10 unless given), with its paging figures.</summary>
    private static HttpResponseMessage Page(IEnumerable<JsonObject> items, Dictionary<string, string> query)
    {
        if (!int.TryParse(query.GetValueOrDefault("page", "1"), out var page) || page < 1
            || !int.TryParse(query.GetValueOrDefault("size", "10"), out var size) || size < 1)
        {
            return Error(HttpStatusCode.BadRequest, "page and size must be positive");
        }

        var all = items.ToList();
        return Json(HttpStatusCode.OK, new JsonObject
        {
            ["_pagination"] = new JsonObject
            {
                ["size"] = size,
                ["totalElements"] = all.Count,
                ["totalPages"] = (all.Count + size - 1) / size,
                ["page"] = page,
            },
            ["data"] = new JsonArray([.. all.Skip((page - 1) * size).Take(size)]),
        });
    }

    private static HttpResponseMessage Data(HttpStatusCode status, JsonObject item) =>
        Json(status, new JsonObject { ["data"] = new JsonArray(item) });

    private static HttpResponseMessage Error(HttpStatusCode status, string message) =>
        Json(status, new JsonObject { ["statusCode"] = (int)status, ["message"] = message });

    private static HttpResponseMessage Json(HttpStatusCode status, JsonNode body) =>
        new(status) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };

    private static Dictionary<string, string> Query(Uri uri) => Pairs(uri.Query.TrimStart('?'));

    private static Dictionary<string, string> Pairs(string text) =>
        text.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(pair => Unescape(pair[0]), pair => pair.Length > 1 ? Unescape(pair[1]) : "", StringComparer.Ordinal);

    private static string Unescape(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));

    private static string? Text(JsonObject? body, string name) =>
        body?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static string? DateText(DateOnly? date) => date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private sealed record Instance(long Id, string DisplayName, string ProductId, string Region, int PeriodMonths, DateOnly Ordered)
    {
        public required string ImageId { get; set; }

        public string Status { get; set; } = "running";

        public DateOnly? CancelDate { get; set; }
    }

    private sealed record Secret(long Id, string Name, string Type, string Value)
    {
        public string Value { get; set; } = Value;
    }
}
