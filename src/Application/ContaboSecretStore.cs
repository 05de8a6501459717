using Renrelia.Hostpanel.Plugins.Contabo.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Contabo.Domain;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Contabo.Application;

/// <summary>Keeps a service's root password and SSH key as Contabo secrets, found again by their names.</summary>
internal sealed class ContaboSecretStore(ILogger logger)
{
    /// <summary>
    /// Writes <paramref name="value"/> into the first secret named <paramref name="name"/>, or into a new one
    /// where none is, and answers its id. A failure at any step is answered as it is.
    /// </summary>
    public async Task<ContaboResult<ContaboId>> SaveAsync(
        IContaboApi api,
        string name,
        ContaboSecretKind kind,
        string value,
        CancellationToken ct)
    {
        var found = await api.FindSecretsAsync(name, ct).ConfigureAwait(false);
        if (found.Failure is { } findFailure)
        {
            return ContaboResult<ContaboId>.Fail(findFailure);
        }

        if (found.Value.FirstOrDefault() is not { } existing)
        {
            return await api.CreateSecretAsync(name, kind, value, ct).ConfigureAwait(false);
        }

        var updated = await api.UpdateSecretAsync(existing.Value, value, ct).ConfigureAwait(false);
        return updated.Failure is { } updateFailure
            ? ContaboResult<ContaboId>.Fail(updateFailure)
            : ContaboResult<ContaboId>.Accept(existing);
    }

    /// <summary>
    /// Deletes every secret stored for the service. A secret that is gone already counts as deleted; any
    /// other failure is answered.
    /// </summary>
    public async Task<ContaboResult> DeleteAllAsync(IContaboApi api, int serviceId, CancellationToken ct)
    {
        foreach (var name in new[] { ContaboSecretNames.RootPassword(serviceId), ContaboSecretNames.SshKey(serviceId) })
        {
            var found = await api.FindSecretsAsync(name, ct).ConfigureAwait(false);
            if (found.Failure is { } findFailure)
            {
                return ContaboResult.Fail(findFailure);
            }

            foreach (var secret in found.Value)
            {
                var deleted = await api.DeleteSecretAsync(secret.Value, ct).ConfigureAwait(false);
                if (deleted.Failure is ContaboFailure.NotFound)
                {
                    logger.LogInformation("Contabo secret {SecretId} was gone already.", secret.Value);
                }
                else if (deleted.Failure is { } deleteFailure)
                {
                    return ContaboResult.Fail(deleteFailure);
                }
            }
        }

        return ContaboResult.Accept();
    }
}
