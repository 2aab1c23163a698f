/*
 * Drives LocalServerManager with a real process manager and an in-memory secret store. The tests
 * join the "Fixed ports" collection, which turns off parallel runs, because the API always binds
 * the same port and two runs at once would clash.
 */
using AILauncher.Core.Security;
using AILauncher.Infrastructure.Networking;
using AILauncher.Infrastructure.Processes;

namespace AILauncher.Tests;

[CollectionDefinition("Fixed ports", DisableParallelization = true)]
public sealed class FixedPortsCollection;

/// <summary>LocalServerManager with the built oblerel.Api program on its fixed port 19434.</summary>
[Collection("Fixed ports")]
public sealed class LocalServerTests : IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private readonly ProcessManager _processes = new();
    private readonly MemorySecrets _secrets = new();

    private LocalServerManager Manager(string executable) =>
        new(Http, _processes, _secrets, Path.Combine(AppContext.BaseDirectory, executable), AppContext.BaseDirectory);

    [Fact]
    public async Task The_local_api_starts_answers_health_and_stops()
    {
        var server = Manager(OperatingSystem.IsWindows() ? "oblerel.Api.exe" : "oblerel.Api");

        await server.StartAsync();
        var running = await server.GetStatusAsync();
        await server.StopAsync();
        var stopped = await server.GetStatusAsync();

        // While running, the manager reports that the launcher owns the server and gives the
        // endpoint with a trailing slash; after StopAsync both flags are false.
        Assert.True(running.Running);
        Assert.True(running.OwnedByLauncher);
        Assert.Equal(new Uri("http://127.0.0.1:19434/"), running.Endpoint);
        Assert.False(stopped.Running);
        Assert.False(stopped.OwnedByLauncher);
    }

    [Fact]
    public async Task A_missing_api_program_fails_the_way_the_toggle_handler_catches()
    {
        var server = Manager("no-such-api");

        // A missing program surfaces as InvalidOperationException and leaves the status not
        // running.
        await Assert.ThrowsAsync<InvalidOperationException>(() => server.StartAsync());
        Assert.False((await server.GetStatusAsync()).Running);
    }

    [Fact]
    public async Task The_api_key_is_created_once_and_kept_in_the_secret_store()
    {
        // This test never starts the program, so the name needs no platform suffix.
        var server = Manager("oblerel.Api");

        var first = await server.GetOrCreateApiKeyAsync();
        var second = await server.GetOrCreateApiKeyAsync();

        Assert.Equal(first, second);
        // The second call returns the same key, which is at least 32 characters long and is the
        // only value in the secret store.
        Assert.True(first.Length >= 32);
        Assert.Equal(first, Assert.Single(_secrets.Values.Values));
    }

    public void Dispose() => _processes.Dispose();

    private sealed class MemorySecrets : ISecretStorageService
    {
        public Dictionary<string, string> Values { get; } = [];

        /// <summary>
        /// Stores under the given key, replacing any earlier secret; Task.FromResult only wraps the
        /// assigned value.
        /// </summary>
        public Task SetAsync(string key, string secret, CancellationToken cancellationToken) =>
            Task.FromResult(Values[key] = secret);

        public Task<string?> GetAsync(string key, CancellationToken cancellationToken) =>
            Task.FromResult(Values.GetValueOrDefault(key));

        public Task RemoveAsync(string key, CancellationToken cancellationToken) => Task.FromResult(Values.Remove(key));
    }
}
