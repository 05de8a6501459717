using Renrelia.Hostpanel.Plugins.Contabo.Domain;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Contabo.Application.Interfaces;

/// <summary>
/// The shape of the Contabo API, in the language of the panel. Every module above it
/// reasons only in this vocabulary.
///
/// Every call returns a <see cref="ContaboResult"/>: the API's outcomes are data.
/// </summary>
public interface IContaboApi
{
    Task<ContaboResult<ContaboInstance>> GetInstanceAsync(long id, CancellationToken ct);

    /// <summary>
    /// Finds the instances whose <c>displayName</c> is the given name.
    /// </summary>
    Task<ContaboResult<IReadOnlyList<ContaboInstance>>> FindInstancesAsync(string displayName, CancellationToken ct);

    Task<ContaboResult<ContaboPage<ContaboInstance>>> ListInstancesAsync(int page, int size, CancellationToken ct);

    /// <summary>
    /// Only the new instance's id comes back; its state has to be fetched separately.
    /// </summary>
    Task<ContaboResult<ContaboId>> CreateInstanceAsync(ContaboNewInstance instance, CancellationToken ct);

    Task<ContaboResult> ReinstallAsync(long id, ContaboInstallation installation, CancellationToken ct);

    /// <summary>
    /// Takes the id of a stored password secret, not the password, so that secret must exist with
    /// the new value before this call.
    /// </summary>
    Task<ContaboResult> ResetPasswordAsync(long id, long passwordSecretId, CancellationToken ct);

    Task<ContaboResult> PowerAsync(long id, ContaboPowerAction action, CancellationToken ct);

    Task<ContaboResult<ContaboCancellation>> CancelAsync(long id, CancellationToken ct);

    Task<ContaboResult<ContaboImage>> GetImageAsync(string imageId, CancellationToken ct);

    Task<ContaboResult<IReadOnlyList<ContaboImage>>> ListImagesAsync(CancellationToken ct);

    Task<ContaboResult<IReadOnlyList<ContaboDataCenter>>> ListDataCentersAsync(CancellationToken ct);

    /// <summary>
    /// A list, since a name may match no secret or several.
    /// </summary>
    Task<ContaboResult<IReadOnlyList<ContaboId>>> FindSecretsAsync(string name, CancellationToken ct);

    Task<ContaboResult<ContaboId>> CreateSecretAsync(
        string name,
        ContaboSecretKind kind,
        string value,
        CancellationToken ct);

    Task<ContaboResult> UpdateSecretAsync(long id, string value, CancellationToken ct);

    Task<ContaboResult> DeleteSecretAsync(long id, CancellationToken ct);
}
