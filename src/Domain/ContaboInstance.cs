using System;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// An instance as the platform sees it: its identity, its lifecycle state, its addresses, and the
/// plan it is built from.
/// </summary>
/// <remarks>
/// The plan itself (CPU, RAM, storage) lives on the product, and would be echoed straight back by any
/// request made with it - so the sizings carried here are those the platform computes and reports, and
/// nothing more. A panel client stores the plan; the sizings are null on a page that never reviews them.
/// </remarks>
/// <param name="Id">Its identifier. Absent only on a value assembled before the platform has named the resource.</param>
/// <param name="DisplayName">Its <c>name</c>.</param>
/// <param name="Status">Its lifecycle state. Absent where the reply leaves it out or holds a word the domain does not
/// enumerate, never a guess.</param>
/// <param name="ProductId">Its product.</param>
/// <param name="Region">Its region.</param>
/// <param name="Ipv4">Its IPv4. Absent until its network is ready.</param>
/// <param name="Ipv6">Its IPv6. Absent until its network is ready.</param>
/// <param name="CpuCores">Its CPU, in cores.</param>
/// <param name="MemoryBytes">Its RAM, in bytes.</param>
/// <param name="DiskBytes">Its storage, in bytes.</param>
/// <param name="CancelDate">When a cancellation takes effect - the literal <c>ASAP</c> as a calendar date, and the well-formed null the endpoint returns before any request is. Absent on a list
/// element, which the contract leaves it out of entirely.</param>
public sealed record ContaboInstance(
    long Id,
    string? DisplayName,
    ContaboInstanceStatus? Status,
    string? ProductId,
    string? Region,
    string? Ipv4,
    string? Ipv6,
    int? CpuCores,
    long? MemoryBytes,
    long? DiskBytes,
    DateOnly? CancelDate);
