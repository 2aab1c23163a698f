using System.Text.Json;
using AILauncher.Core.Processes;
using AILauncher.Core.Runtimes;

namespace AILauncher.Runtime;

/// <summary>Runs <c>ollama serve</c> on a loopback port with the launcher's models folder.</summary>
public sealed class OllamaRuntimeProvider(
    HttpClient http,
    IProcessManager processes,
    string executable,
    string? workingDirectory,
    string modelsDirectory,
    int port) : IRuntimeProvider
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan GracefulStop = TimeSpan.FromSeconds(3);
    private readonly Uri _endpoint = new($"http://127.0.0.1:{port}");
    /// <summary>
    /// Set when the process starts and cleared by StopAsync; while it is null, StopAsync does
    /// nothing and GetLogsAsync returns an empty string.
    /// </summary>
    private int? _processId;

    public string Id => "ollama";

    public async Task InstallAsync(CancellationToken cancellationToken)
    {
        if (!await VerifyAsync(cancellationToken))
            throw new InvalidOperationException($"Ollama is not installed at {executable}.");
    }

    public Task<bool> VerifyAsync(CancellationToken cancellationToken) => Task.FromResult(File.Exists(executable));

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Created before launch so the folder named in OLLAMA_MODELS exists when the server
        // starts.
        Directory.CreateDirectory(modelsDirectory);
        var process = await processes.StartAsync(
            new ProcessSpec(
                executable,
                ["serve"],
                workingDirectory ?? Path.GetDirectoryName(executable) ?? Environment.CurrentDirectory,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["OLLAMA_HOST"] = $"127.0.0.1:{port}",
                    ["OLLAMA_MODELS"] = modelsDirectory,
                }),
            cancellationToken);
        _processId = process.ProcessId;
        var deadline = DateTimeOffset.UtcNow + StartTimeout;
        // Polls every 200 ms, so the 60-second limit allows about 300 checks; a Degraded answer
        // keeps the loop going because only Running ends it.
        while ((await HealthCheckAsync(cancellationToken)).State != RuntimeState.Running)
        {
            // Gives up early if the child has exited instead of waiting out the full minute. The
            // last 20 output lines are read before StopAsync clears the process id, because after
            // that GetLogsAsync would return nothing.
            if (!await processes.IsRunningAsync(process.ProcessId, cancellationToken) || DateTimeOffset.UtcNow > deadline)
            {
                var logs = await GetLogsAsync(20, cancellationToken);
                await StopAsync(cancellationToken);
                throw new InvalidOperationException($"Ollama did not start on {_endpoint}. {logs}".Trim());
            }
            await Task.Delay(200, cancellationToken);
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_processId is { } processId)
        {
            await processes.StopAsync(processId, GracefulStop, cancellationToken);
            _processId = null;
        }
    }

    public async Task RestartAsync(CancellationToken cancellationToken)
    {
        await StopAsync(cancellationToken);
        await StartAsync(cancellationToken);
    }

    public async Task<RuntimeHealth> HealthCheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.GetAsync(new Uri(_endpoint, "/api/tags"), cancellationToken);
            // Any non-success status counts as Degraded; for example, a 503 reply gives the
            // message "Ollama answered 503."
            return response.IsSuccessStatusCode
                ? new RuntimeHealth(RuntimeState.Running, null, DateTimeOffset.UtcNow)
                : new RuntimeHealth(RuntimeState.Degraded, $"Ollama answered {(int)response.StatusCode}.", DateTimeOffset.UtcNow);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller's token is not cancelled; a requested cancellation
            // propagates instead of being reported as Stopped.
            return new RuntimeHealth(RuntimeState.Stopped, error.Message, DateTimeOffset.UtcNow);
        }
    }

    public async Task<string> GetLogsAsync(int maxLines, CancellationToken cancellationToken) =>
        _processId is { } processId
            ? string.Join(Environment.NewLine, await processes.GetOutputAsync(processId, maxLines, cancellationToken))
            : string.Empty;

    public async Task<string> GetVersionAsync(CancellationToken cancellationToken)
    {
        using var document = await GetJsonAsync("/api/version", cancellationToken);
        return document.RootElement.GetProperty("version").GetString() ?? string.Empty;
    }

    /// <summary>The names of the models this Ollama holds, from <c>/api/tags</c>.</summary>
    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancellationToken)
    {
        using var document = await GetJsonAsync("/api/tags", cancellationToken);
        // Entries whose name is null are dropped by OfType; a missing models or name property
        // throws.
        return document.RootElement.GetProperty("models").EnumerateArray()
            .Select(model => model.GetProperty("name").GetString())
            .OfType<string>()
            .ToArray();
    }

    private async Task<JsonDocument> GetJsonAsync(string path, CancellationToken cancellationToken)
    {
        using var response = await http.GetAsync(new Uri(_endpoint, path), cancellationToken);
        // Non-success statuses throw here, so callers never parse an error body; the caller owns
        // and disposes the returned document.
        response.EnsureSuccessStatusCode();
        return await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);
    }
}
