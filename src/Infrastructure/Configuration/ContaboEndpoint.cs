/*
 * Builds the HTTPS addresses and the password-grant token request for the Contabo API from a panel
 * server connection. TryCreate is the only way to get an instance; it returns null whenever the
 * connection fails a check, so callers must handle null. Once built, Resolve turns a relative path
 * and query pairs into an API address, TokenForm supplies the token request body, and CacheKey
 * tells credential sets apart without exposing them.
 */
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Contabo.Domain;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure.Configuration;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

public sealed class ContaboEndpoint
{
    private const string ArgumentSeparator = "&";
    private const string ValueSeparator = "=";
    private const string GrantType = "password";
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _user;
    private readonly string _password;
    private static readonly Uri ApiAddress = new UriBuilder(
        Uri.UriSchemeHttps,
        ContaboConnectionDefaults.ApiHost,
        ContaboConnectionDefaults.Port
    ).Uri;
    private static readonly Uri TokenEndpoint = new UriBuilder(
        Uri.UriSchemeHttps,
        ContaboConnectionDefaults.AuthHost,
        ContaboConnectionDefaults.Port
    )
    {
        Path = ContaboConnectionDefaults.TokenPath,
    }.Uri;

    private ContaboEndpoint(string clientId, string clientSecret, string user, string password)
    {
        _clientId = clientId;
        _clientSecret = clientSecret;
        _user = user;
        _password = password;
        // Joining with NUL keeps ("ab","c") apart from ("a","bc"), because IsUsable rejects
        // control characters and no value can contain the separator; the result is 64 uppercase
        // hex characters.
        CacheKey = Convert.ToHexString(
            SHA256.HashData(
                Encoding.UTF8.GetBytes(string.Join('\0', clientId, clientSecret, user, password))
            )
        );
    }

    public Uri BaseAddress => ApiAddress;

    public Uri TokenAddress => TokenEndpoint;

    public string CacheKey { get; }

    public static ContaboEndpoint? TryCreate(PanelServerConnection server)
    {
        // Rejects connections without SSL, to another host, or on a non-default port; a missing
        // port counts as the default.
        if (!server.UseSsl || !IsApiServer(server))
            return null;

        return IsUsable(server.AccountId)
            && IsUsable(server.ApiToken)
            && IsUsable(server.Username)
            && IsUsable(server.Password)
            ? new ContaboEndpoint(
                server.AccountId!,
                server.ApiToken!,
                server.Username!,
                server.Password!
            )
            : null;
    }

    public Uri Resolve(string path, IEnumerable<KeyValuePair<string, string>> query)
    {
        string queryText = string.Join(
            ArgumentSeparator,
            query.Select(pair =>
                Uri.EscapeDataString(pair.Key) + ValueSeparator + Uri.EscapeDataString(pair.Value)
            )
        );
        // The leading slash is added here, so paths from ContaboPaths stay relative; an empty
        // query sequence gives an empty query.
        return new UriBuilder(BaseAddress) { Path = "/" + path, Query = queryText }.Uri;
    }

    /// <summary>
    /// Because GrantType is "password", the last field's key is also "password", and it carries
    /// _password.
    /// </summary>
    public FormUrlEncodedContent TokenForm() =>
        new(
            [
                new("grant_type", GrantType),
                new("client_id", _clientId),
                new("client_secret", _clientSecret),
                new("username", _user),
                new(GrantType, _password),
            ]
        );

    /// <summary>
    /// Masks the credentials so that formatting the endpoint into a log or message leaves them out.
    /// </summary>
    public override string ToString() => $"ContaboEndpoint {{ BaseAddress = {BaseAddress}, Credentials = *** }}";

    private static bool IsApiServer(PanelServerConnection server) =>
        string.Equals(server.Hostname, ContaboConnectionDefaults.ApiHost, StringComparison.OrdinalIgnoreCase)
        && (!server.Port.HasValue || server.Port == ContaboConnectionDefaults.Port);

    /// <summary>
    /// Values such as " key" or "a\tb" fail: empty, padded or control-character values are refused.
    /// </summary>
    private static bool IsUsable([NotNullWhen(true)] string? value) =>
        !string.IsNullOrEmpty(value)
        && value.Trim().Length == value.Length
        && !value.Any(char.IsControl);
}
