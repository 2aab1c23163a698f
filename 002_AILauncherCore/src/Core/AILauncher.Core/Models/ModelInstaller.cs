namespace AILauncher.Core.Models;

public interface IInstalledModelStore
{
    Task<InstalledModel?> GetAsync(string modelId, CancellationToken cancellationToken);
    Task SaveAsync(InstalledModel model, CancellationToken cancellationToken);
    Task RemoveAsync(string modelId, CancellationToken cancellationToken);
}
