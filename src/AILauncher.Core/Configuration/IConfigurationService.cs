/*
 * Contract for string key-value settings; the nullable result of GetAsync allows for a key with no
 * value.
 */
namespace AILauncher.Core.Configuration;

public interface IConfigurationService
{
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);
    Task SetAsync(string key, string value, CancellationToken cancellationToken = default);
    Task RemoveAsync(string key, CancellationToken cancellationToken);
}
