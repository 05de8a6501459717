using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Renrelia.Hostpanel.Plugins.Contabo.Infrastructure;

/// <summary>
/// One call, in a shape that can be written down.
/// </summary>
/// <param name="Method">The HTTP method.</param>
/// <param name="Operation">The operation name, for logs.</param>
/// <param name="Path">The path, relative to the platform's address or absolute.</param>
/// <param name="Query">The query parameters, in order.</param>
/// <param name="Body">The JSON body, or nothing.</param>
internal sealed record ContaboCall(
    HttpMethod Method,
    string Operation,
    string Path,
    IReadOnlyList<KeyValuePair<string, string>> Query,
    string? Body)
{
    /// <summary>
    /// Only GET carries query parameters. The other factories pass an empty query, so anything they
    /// send goes in the path or the body.
    /// </summary>
    public static ContaboCall Get(
        string operation,
        string path,
        IReadOnlyList<KeyValuePair<string, string>> query)
        => new(HttpMethod.Get, operation, path, query, null);

    public static ContaboCall Post(string operation, string path)
        => new(HttpMethod.Post, operation, path, Array.Empty<KeyValuePair<string, string>>(), null);

    /// <summary>
    /// The body is serialized here, once, so the record holds the final JSON text and logging the
    /// record never needs the object.
    /// </summary>
    public static ContaboCall Post<TBody>(string operation, string path, TBody body)
        where TBody : class
        => new(HttpMethod.Post, operation, path, Array.Empty<KeyValuePair<string, string>>(), Serialize(body));

    public static ContaboCall Put<TBody>(string operation, string path, TBody body)
        where TBody : class
        => new(HttpMethod.Put, operation, path, Array.Empty<KeyValuePair<string, string>>(), Serialize(body));

    public static ContaboCall Patch<TBody>(string operation, string path, TBody body)
        where TBody : class
        => new(HttpMethod.Patch, operation, path, Array.Empty<KeyValuePair<string, string>>(), Serialize(body));

    /// <summary>
    /// DELETE, like the bodiless POST, sends no content at all.
    /// </summary>
    public static ContaboCall Delete(string operation, string path)
        => new(HttpMethod.Delete, operation, path, Array.Empty<KeyValuePair<string, string>>(), null);

    /// <summary>
    /// Names the call without its path, query or body.
    /// </summary>
    public override string ToString()
        => $"ContaboCall {{ Method = {Method}, Operation = {Operation} }}";

    /// <summary>
    /// These are the same options that read answers, so a shape written and a shape read agree.
    /// </summary>
    private static string Serialize<TBody>(TBody body)
        where TBody : class
        => System.Text.Json.JsonSerializer.Serialize(body, ContaboJson.Options);
}
