/*
 * Contracts for the local server, which can be started, stopped and queried and issues an API key,
 * and for turning remote access on and off.
 */
namespace AILauncher.Core.Networking;

public interface ILocalServerManager
{
    Task<LocalServerStatus> GetStatusAsync(CancellationToken cancellationToken);
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
    Task<string> GetOrCreateApiKeyAsync(CancellationToken cancellationToken);
}

public interface IRemoteAccessManager
{
    Task<RemoteAccessStatus> GetStatusAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The caller passes whether API authentication is already configured.
    /// </summary>
    Task EnableAsync(bool apiAuthenticationConfigured, CancellationToken cancellationToken);
    Task DisableAsync(CancellationToken cancellationToken);
}
