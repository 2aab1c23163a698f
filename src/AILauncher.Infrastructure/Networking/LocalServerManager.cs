using System.Security.Cryptography;
using AILauncher.Core.Networking;
using AILauncher.Core.Processes;
using AILauncher.Core.Security;

namespace AILauncher.Infrastructure.Networking;

/// <summary>Starts and stops the launcher's local API program and keeps its API key.</summary>
public sealed class LocalServerManager(
    HttpClient http,
    IProcessManager processes,
    ISecretStorageService secrets,
    string executablePath,
    string workingDirectory) : ILocalServerManager
{
    private const string ApiKeyName = "local-api-key";
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan GracefulStop = TimeSpan.FromSeconds(3);
    private readonly ServiceEndpoint _endpoint = DefaultEndpoints.LauncherApi;
    /// <summary>
    /// This is set only for a process this instance started. An API started elsewhere is never
    /// stopped here.
    /// </summary>
    private int? _processId;

    public async Task<LocalServerStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        // Owned is true only when this instance started the process and it is still alive.
        var owned = _processId is { } processId && await processes.IsRunningAsync(processId, cancellationToken);
        try
        {
            using var response = await http.GetAsync(_endpoint.HttpUri("/health"), cancellationToken);
            return new LocalServerStatus(response.IsSuccessStatusCode, owned, _endpoint.HttpUri(),
                response.IsSuccessStatusCode ? "The local API is running." : $"The local API answered {(int)response.StatusCode}.");
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new LocalServerStatus(false, owned, _endpoint.HttpUri(), error.Message);
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // The binding is checked before any process can start.
        _endpoint.EnsureSafeLocalBinding();
        // An API that already answers is reused whoever started it, and _processId stays
        // unchanged.
        if ((await GetStatusAsync(cancellationToken)).Running)
            return;
        var process = await processes.StartAsync(new ProcessSpec(executablePath, [], workingDirectory), cancellationToken);
        _processId = process.ProcessId;
        var deadline = DateTimeOffset.UtcNow + StartTimeout;
        while (!(await GetStatusAsync(cancellationToken)).Running)
        {
            // If the process exits or 30 s pass, the process is stopped so no half-started API is
            // left running.
            if (!await processes.IsRunningAsync(process.ProcessId, cancellationToken) || DateTimeOffset.UtcNow > deadline)
            {
                await StopAsync(cancellationToken);
                throw new TimeoutException($"The local API did not answer on {_endpoint.HttpUri("/health")}.");
            }
            // Health is polled every 200 ms until it answers.
            await Task.Delay(200, cancellationToken);
        }
    }

    /// <summary>Stops the local API only when this launcher started it.</summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (_processId is { } processId)
        {
            await processes.StopAsync(processId, GracefulStop, cancellationToken);
            _processId = null;
        }
    }

    public async Task<string> GetOrCreateApiKeyAsync(CancellationToken cancellationToken = default)
    {
        // An existing key is reused so clients keep working across restarts.
        var key = await secrets.GetAsync(ApiKeyName, cancellationToken);
        if (key is not null)
            return key;
        // 32 random bytes make 43 base64url characters once padding is trimmed and '+' and '/' are
        // replaced, which keeps the key safe in headers and URLs.
        key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        await secrets.SetAsync(ApiKeyName, key, cancellationToken);
        return key;
    }
}
