/*
 * A store of installed-model records keyed by model id. Each record keeps an optional version, the
 * runtime, and when the model was installed and last verified.
 */
namespace AILauncher.Core.Models;

public interface IInstalledModelStore
{
    Task<InstalledModel?> GetAsync(string modelId, CancellationToken cancellationToken);
    Task SaveAsync(InstalledModel model, CancellationToken cancellationToken);
    Task RemoveAsync(string modelId, CancellationToken cancellationToken);
}

public sealed record InstalledModel(
    string Id,
    string? Version,
    string Runtime,
    DateTimeOffset InstalledAt,
    DateTimeOffset VerifiedAt);
