using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Hostpanel.Plugins.Contabo.Domain;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure;

/// <summary>
/// Sends one call to the platform, and answers for it.
/// </summary>
/// <remarks>
/// The transport part — deadline, size limit, where the answer came from — is the
/// SDK's <see cref="PluginHttp"/>; this class translates what it reports into the
/// words the rest of the plugin uses, holds the access token, and decides which
/// status is a definite refusal.
/// </remarks>
internal sealed class ContaboSender(
    HttpClient http,
    ContaboEndpoint endpoint,
    ILogger logger,
    ContaboLimits limits,
    TimeProvider time,
    ContaboTokenCache tokens)
{
    private const string JsonMediaType = "application/json";

    private readonly HttpClient _client = http;
    /// <summary>
    /// Built on the same TimeProvider that dates the tokens, so deadlines and token expiry follow
    /// one clock.
    /// </summary>
    private readonly PluginHttp _http = new(time);
    private readonly ContaboEndpoint _endpoint = endpoint;
    private readonly ILogger _logger = logger;
    private readonly ContaboLimits _limits = limits;
    private readonly TimeProvider _time = time;
    private readonly ContaboTokenCache _tokens = tokens;

    /// <summary>
    /// Sends a call whose answer carries nothing to keep.
    /// </summary>
    public async Task<ContaboResult> SendAsync(ContaboCall call, CancellationToken ct)
    {
        // Only the failure matters here. A successful body is discarded unread.
        ContaboFailure? failure = (await ExchangeAsync(call, ct)).Failure;

        return failure is { } reason
            ? ContaboResult.Fail(reason)
            : ContaboResult.Accept();
    }

    /// <summary>
    /// Sends a call and reads its answer as <typeparamref name="TWire"/>.
    /// </summary>
    public async Task<ContaboResult<TWire>> SendAsync<TWire>(ContaboCall call, CancellationToken ct)
        where TWire : class
    {
        ContaboResult<ContaboReply> exchange = await ExchangeAsync(call, ct);

        if (exchange.Failure is { } reason)
        {
            return ContaboResult<TWire>.Fail(reason);
        }

        // A successful status whose body is empty or not the expected JSON throws instead of
        // failing, because it is an odd answer, not a refusal.
        return ContaboResult<TWire>.Accept(Read<TWire>(call.Operation, exchange.Value!));
    }

    /// <summary>
    /// The status the answer's own body names, when that body is a describable error.
    /// </summary>
    private static int? ReadErrorStatus(string text)
    {
        try
        {
            // A JSON null body gives null through the null-conditional, and a non-JSON body is
            // caught below. Either way classification falls back to the HTTP status alone.
            return JsonSerializer.Deserialize<ContaboErrorWire>(text, ContaboJson.Options)?.StatusCode;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a rejection's own body marks it as a refusal of the credentials themselves.
    /// </summary>
    private static bool IsOAuthError(string text)
    {
        try
        {
            // Any non-empty error field counts. JSON without one, and non-JSON text, both read as
            // false.
            return !string.IsNullOrEmpty(
                JsonSerializer.Deserialize<ContaboTokenErrorWire>(text, ContaboJson.Options)?.Error);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static TWire Read<TWire>(string operation, ContaboReply reply)
        where TWire : class
    {
        try
        {
            TWire? parsed = JsonSerializer.Deserialize<TWire>(reply.Text, ContaboJson.Options);

            // A body that is the JSON literal null deserializes to null for a class type.
            if (parsed is null)
            {
                throw new ContaboApiException(ContaboApiFailureKind.Unexpected, operation, reply.Status, "the answer is empty");
            }

            return parsed;
        }
        catch (JsonException)
        {
            // Only JSON errors are rewrapped here. The empty-answer exception thrown above passes
            // through unchanged.
            throw new ContaboApiException(ContaboApiFailureKind.Unexpected, operation, reply.Status, "the answer is not the expected JSON");
        }
    }

    /// <summary>
    /// Turns what the transport refused into the plugin's words.
    /// </summary>
    private static ContaboApiException Translate(
        string operation,
        HttpStatusCode? status,
        PluginHttpException exception)
    {
        // A new PluginHttpFault value must be added here, or every call that meets it throws
        // InvalidOperationException.
        return exception.Fault switch
        {
            PluginHttpFault.TooLarge =>
                Unexpected(operation, status, "the answer is larger than the plugin reads"),
            PluginHttpFault.WrongHost =>
                Unexpected(operation, status, "the answer did not come from the platform's address"),
            PluginHttpFault.TimedOut =>
                new ContaboApiException(
                    ContaboApiFailureKind.TimedOut,
                    operation,
                    "the platform did not answer within the deadline"),
            PluginHttpFault.Unreachable =>
                new ContaboApiException(
                    ContaboApiFailureKind.Unreachable,
                    operation,
                    "the platform could not be reached"),
            _ => throw new InvalidOperationException("Unknown HTTP fault."),
        };
    }

    private static ContaboApiException Unexpected(
        string operation,
        HttpStatusCode? status,
        string problem)
    {
        // The status is absent when the transport failed before any response existed.
        return status is { } code
            ? new ContaboApiException(ContaboApiFailureKind.Unexpected, operation, code, problem)
            : new ContaboApiException(ContaboApiFailureKind.Unexpected, operation, problem);
    }

    private async Task<ContaboResult<ContaboReply>> ExchangeAsync(
        ContaboCall call,
        CancellationToken ct)
    {
        ContaboAccessToken? cached = _tokens.Find(_endpoint.CacheKey, _time.GetUtcNow());

        // Null means the platform refused the credentials. Any other trouble getting a token
        // throws instead.
        ContaboAccessToken? token = cached ?? await RequestTokenAsync(ct);

        if (token is null)
        {
            return ContaboResult<ContaboReply>.Fail(ContaboFailure.AccessDenied);
        }

        ContaboReply reply = await SendOnceAsync(call, token, ct);

        // A remembered token that has since been revoked or has expired early looks
        // exactly like wrong credentials. Only a token that came from the cache is
        // worth one fresh attempt — a refusal of a token just chosen means the
        // credentials themselves are refused.
        if (reply.Status == HttpStatusCode.Unauthorized && cached is not null)
        {
            // Removes the entry only if it is still this token, so a fresh token another call
            // stored meanwhile is kept.
            _tokens.Forget(_endpoint.CacheKey, cached);

            token = await RequestTokenAsync(ct);

            if (token is null)
            {
                return ContaboResult<ContaboReply>.Fail(ContaboFailure.AccessDenied);
            }

            // Exactly one retry. A second 401 goes to Classify like any other refusal.
            reply = await SendOnceAsync(call, token, ct);
        }

        return Classify(call.Operation, reply);
    }

    private async Task<ContaboAccessToken?> RequestTokenAsync(CancellationToken ct)
    {
        using HttpRequestMessage message = new(
            HttpMethod.Post,
            _endpoint.TokenAddress);

        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));
        message.Content = _endpoint.TokenForm();

        ContaboReply reply = await ReadAsync(
            ContaboOperations.Token, message, _endpoint.TokenAddress, ct);

        // The platform's own verdict on a wrong login is a body it marks as an
        // OAuth error, not an unexpected shape. Only a refusal that carries no such
        // body is read as an odd answer to be reported, rather than a login problem.
        if (!IsSuccess(reply.Status))
        {
            // Any other non-success status, or a 400/401 without an OAuth error body, throws.
            if (reply.Status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
                && IsOAuthError(reply.Text))
            {
                _logger.LogWarning(
                    "Contabo refused the API credentials (HTTP {Status}).",
                    (int)reply.Status);
                return null;
            }

            throw new ContaboApiException(
                ContaboErrors.KindOf(reply.Status),
                ContaboOperations.Token,
                reply.Status,
                "unexpected answer");
        }

        ContaboTokenWire wire = Read<ContaboTokenWire>(ContaboOperations.Token, reply);

        // An empty token, or one containing whitespace or control characters, is rejected before
        // it can reach the Authorization header.
        if (string.IsNullOrEmpty(wire.AccessToken)
            || wire.AccessToken.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
        {
            throw new ContaboApiException(
                ContaboApiFailureKind.Unexpected,
                ContaboOperations.Token,
                reply.Status,
                "the answer holds no usable token");
        }

        DateTimeOffset now = _time.GetUtcNow();

        // A missing expires_in counts as zero. With 300 the token is usable for 300 − 30 = 270
        // seconds.
        TimeSpan lifetime = TimeSpan.FromSeconds(wire.ExpiresIn ?? 0);

        ContaboAccessToken token = new(wire.AccessToken, now + lifetime - ContaboTokenCache.Margin);

        // A lifetime at or under the margin, such as a missing expires_in, still serves this one
        // call but is never cached.
        if (token.UsableUntil > now)
        {
            _tokens.Keep(_endpoint.CacheKey, token);
        }

        return token;
    }

    private async Task<ContaboReply> SendOnceAsync(
        ContaboCall call,
        ContaboAccessToken token,
        CancellationToken ct)
    {
        using HttpRequestMessage message = new(
            call.Method,
            _endpoint.Resolve(call.Path, call.Query));

        message.Headers.Authorization = token.Authorization();
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));

        // Lets support match, on the platform's side, the very call they are
        // asked about.
        message.Headers.Add(ContaboHeaders.RequestId, Guid.NewGuid().ToString(ContaboHeaders.RequestIdFormat));

        string? body = call.Body;
        // Only calls with a body get content, so GET and DELETE send none.
        if (body is not null)
        {
            message.Content = new StringContent(body, Encoding.UTF8, JsonMediaType);
        }

        // Answers are checked against the base address here, and token answers against the token
        // address.
        return await ReadAsync(call.Operation, message, _endpoint.BaseAddress, ct);
    }

    private async Task<ContaboReply> ReadAsync(
        string operation,
        HttpRequestMessage message,
        Uri expected,
        CancellationToken ct)
    {
        HttpResponseMessage response;

        try
        {
            response = await _http.SendAsync(_client, message, _limits.Deadline, ct);
        }
        catch (PluginHttpException exception)
        {
            // No response exists yet, so there is no status to report.
            throw Translate(operation, null, exception);
        }

        // The response is disposed on every path, including the redirect refusal below.
        using (response)
        {
            HttpStatusCode status = response.StatusCode;

            // The platform never redirects an answer legitimately. Following one
            // would carry the access token to whatever address it named, so a
            // redirect is refused rather than treated as a step to take.
            if (status is >= HttpStatusCode.MultipleChoices and < HttpStatusCode.BadRequest)
            {
                throw Unexpected(
                    operation,
                    response.StatusCode,
                    "the platform answered with a redirect");
            }

            try
            {
                // The host is checked before any body bytes are read, so a foreign answer is never
                // buffered.
                PluginHttp.EnsureFinalHost(response, expected);

                byte[] bytes = await _http.ReadBoundedAsync(
                    response, _limits.MaxBodyBytes, _limits.Deadline, ct);

                // The body is decoded as UTF-8 whatever charset the response declares.
                return new ContaboReply(response.StatusCode, Encoding.UTF8.GetString(bytes));
            }
            catch (PluginHttpException exception)
            {
                throw Translate(operation, response.StatusCode, exception);
            }
        }
    }

    /// <summary>
    /// Ambiguous is 300, the same value as MultipleChoices, so success is 200–299.
    /// </summary>
    private static bool IsSuccess(HttpStatusCode status)
        => status is >= HttpStatusCode.OK and < HttpStatusCode.Ambiguous;

    private ContaboResult<ContaboReply> Classify(string operation, ContaboReply reply)
    {
        if (IsSuccess(reply.Status))
        {
            return ContaboResult<ContaboReply>.Accept(reply);
        }

        // Both the HTTP status and any status named in the body take part in deciding whether this
        // is a definite refusal.
        ContaboFailure? refusal = ContaboErrors.Classify(reply.Status, ReadErrorStatus(reply.Text));

        if (refusal is { } failure)
        {
            _logger.LogWarning(
                "Contabo {Operation} was refused (HTTP {Status}).",
                operation,
                (int)reply.Status);

            return ContaboResult<ContaboReply>.Fail(failure);
        }

        // A non-success status that is not a definite refusal throws, with its kind taken from the
        // status.
        throw new ContaboApiException(
            ContaboErrors.KindOf(reply.Status),
            operation,
            reply.Status,
            "unexpected answer");
    }
}
