/*
 * Tracks which owners are using each registered runtime. A runtime is started when an owner
 * acquires it while it is not running, and it is stopped when release leaves it with no owners.
 * Acquire and release calls for all runtimes run one at a time behind a single semaphore and read
 * and write owner sets through the state store. Health checks for all providers are started
 * together and run outside that lock.
 */
using AILauncher.Core.Runtimes;

namespace AILauncher.Application.Runtimes;

public sealed class RuntimeManager(
    IEnumerable<IRuntimeProvider> providers,
    IRuntimeStateStore stateStore) : IDisposable
{
    /// <summary>
    /// Provider ids match case-insensitively, so two providers whose ids differ only by case make
    /// ToDictionary throw at construction.
    /// </summary>
    private readonly Dictionary<string, IRuntimeProvider> _providers =
        providers.ToDictionary(provider => provider.Id, StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task AcquireAsync(string runtimeId, string ownerId, CancellationToken cancellationToken = default)
    {
        ValidateOwner(ownerId);
        var provider = GetProvider(runtimeId);
        await _gate.WaitAsync(cancellationToken);
        var starting = false;
        try
        {
            var current = await stateStore.GetAsync(provider.Id, cancellationToken);
            // With no stored state the owner set starts empty, and owner names compare
            // case-insensitively.
            var owners = current?.Owners.ToHashSet(StringComparer.OrdinalIgnoreCase) ?? [];
            // An owner who is already listed on a running runtime returns without writing any
            // state.
            if (owners.Contains(ownerId)
                && (await provider.HealthCheckAsync(cancellationToken)).State == RuntimeState.Running)
                return;
            // Health is checked again here, so a listed owner whose runtime has stopped gets it
            // restarted.
            if ((await provider.HealthCheckAsync(cancellationToken)).State != RuntimeState.Running)
            {
                starting = true;
                await provider.StartAsync(cancellationToken);
            }
            owners.Add(ownerId);
            await stateStore.SaveAsync(
                new(provider.Id, RuntimeState.Running, current?.ProcessId, owners, DateTimeOffset.UtcNow),
                cancellationToken);
        }
        catch (Exception) when (starting)
        {
            // Reached only after a start has begun. The runtime is marked Failed with no owners,
            // using CancellationToken.None so that cancellation cannot skip this write. Errors
            // raised before that point propagate without any state change.
            await stateStore.SaveAsync(
                new(provider.Id, RuntimeState.Failed, null, new HashSet<string>(), DateTimeOffset.UtcNow),
                CancellationToken.None);
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ReleaseAsync(string runtimeId, string ownerId, CancellationToken cancellationToken = default)
    {
        ValidateOwner(ownerId);
        var provider = GetProvider(runtimeId);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var current = await stateStore.GetAsync(provider.Id, cancellationToken);
            if (current is null)
                return;
            var owners = current.Owners.ToHashSet(StringComparer.OrdinalIgnoreCase);
            owners.Remove(ownerId);
            var state = current.State;
            // Stop runs whenever the set ends up empty, even if this owner was not listed;
            // otherwise the stored state is kept.
            if (owners.Count == 0)
            {
                await provider.StopAsync(cancellationToken);
                state = RuntimeState.Stopped;
            }
            await stateStore.SaveAsync(current with { State = state, Owners = owners, UpdatedAt = DateTimeOffset.UtcNow }, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<RuntimeHealth>> HealthCheckAllAsync(CancellationToken cancellationToken) =>
        await Task.WhenAll(_providers.Values.Select(provider => provider.HealthCheckAsync(cancellationToken)));

    private IRuntimeProvider GetProvider(string runtimeId) =>
        _providers.TryGetValue(runtimeId, out var provider)
            ? provider
            : throw new KeyNotFoundException($"Runtime '{runtimeId}' is not registered.");

    private static void ValidateOwner(string ownerId)
    {
        if (string.IsNullOrWhiteSpace(ownerId))
            throw new ArgumentException("Runtime owner is required.", nameof(ownerId));
    }

    public void Dispose() => _gate.Dispose();
}
