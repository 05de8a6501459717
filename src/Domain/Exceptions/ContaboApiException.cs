using System;
using System.Net;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Contabo.Domain.Exceptions;

/// <summary>
/// Raised by the API client when Contabo declines a request, carrying the kind of failure so the
/// caller can tell its kinds apart without reading the text.
/// </summary>
public sealed class ContaboApiException : Exception
{
    /// <summary>A request Contabo declined.</summary>
    public ContaboApiException(ContaboApiFailureKind kind, string problem)
        : base("Contabo: " + problem + ".")
    {
        // Every constructor sets Kind, so callers branch on it and never on the message.
        Kind = kind;
    }

    /// <summary>The operation Contabo declined.</summary>
    public ContaboApiException(ContaboApiFailureKind kind, string operation, string problem)
        : base("Contabo " + operation + ": " + problem + ".")
    {
        // The message appends its own period, so problem text should end without one. An operation
        // "create instance" with problem "not found" gives "Contabo create instance: not found."
        Kind = kind;
    }

    /// <summary>The operation Contabo declined, for the status Contabo answered with.</summary>
    public ContaboApiException(
        ContaboApiFailureKind kind,
        string operation,
        HttpStatusCode httpStatus,
        string problem)
        : base("Contabo " + operation + " failed with HTTP " + (int)httpStatus + ": " + problem + ".")
    {
        // The status goes in as its number. Status 404 reads "failed with HTTP 404".
        Kind = kind;
    }

    /// <summary>The class of the declination, so the caller can tell its kinds apart without the text.</summary>
    public ContaboApiFailureKind Kind { get; }
}
