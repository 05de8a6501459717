/*
 * Holds the date on which a Contabo instance cancellation takes effect.
 */
namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

using System;

public sealed record ContaboCancellation(DateOnly CancelDate);
