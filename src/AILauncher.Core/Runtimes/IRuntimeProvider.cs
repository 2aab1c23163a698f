/*
 * Lifecycle contract for a runtime identified by Id: install, verify, start, stop, restart, health
 * check, logs and version. Separately, IRuntimeStateStore saves persisted runtime state and looks
 * it up by runtime id.
 */
namespace AILauncher.Core.Runtimes;

public interface IRuntimeProvider
{
    string Id { get; }
    Task InstallAsync(CancellationToken cancellationToken);
    Task<bool> VerifyAsync(CancellationToken cancellationToken);
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
    Task RestartAsync(CancellationToken cancellationToken);
    Task<RuntimeHealth> HealthCheckAsync(CancellationToken cancellationToken);
    Task<string> GetLogsAsync(int maxLines, CancellationToken cancellationToken);
    Task<string> GetVersionAsync(CancellationToken cancellationToken);
}

public interface IRuntimeStateStore
{
    Task<PersistedRuntimeState?> GetAsync(string runtimeId, CancellationToken cancellationToken);
    Task SaveAsync(PersistedRuntimeState state, CancellationToken cancellationToken);
}

/// <summary>
/// Besides the steady states, the enum covers the transitional states Starting and Stopping, a
/// Degraded state for a runtime that is running but impaired, and Unknown.
/// </summary>
public enum RuntimeState
{
    Stopped,
    Starting,
    Running,
    Degraded,
    Stopping,
    Failed,
    Unknown
}
