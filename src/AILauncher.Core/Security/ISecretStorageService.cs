/*
 * Contract for storing, reading and removing secrets by key, kept apart from ordinary
 * configuration values.
 */
namespace AILauncher.Core.Security;

public interface ISecretStorageService
{
    Task SetAsync(string key, string secret, CancellationToken cancellationToken);
    Task<string?> GetAsync(string key, CancellationToken cancellationToken);
    Task RemoveAsync(string key, CancellationToken cancellationToken);
}
