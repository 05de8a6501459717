namespace Renrelia.Hostpanel.Plugins.Contabo.Domain;

/// <summary>
/// Everything an order has to send Contabo to make one instance: what to install, what
/// <paramref name="ProductId"/> its Cloud VPS product names, which region of it, for how many
/// months, and the name the panel means it by.
/// </summary>
public sealed record ContaboNewInstance(
    ContaboInstallation Installation,
    string ProductId,
    string Region,
    int PeriodMonths,
    string DisplayName);
