/*
 * End-to-end tests of the Ollama path. The repository's stubs/ollama script is copied into the
 * storage root, found by OllamaBootstrapper, and run as a real process by OllamaRuntimeProvider on
 * a free loopback port. JoinAsync wires the provider, a RuntimeManager that persists runtime state
 * and owners in SQLite, and a ModelInstallationService pointed at the same executable and port.
 * Each test acquires the runtime under an owner name, installs or chats, releases it, and then
 * checks the recorded model, the persisted state and a live health check.
 */
using System.Net.Http.Json;
using System.Text.Json;
using AILauncher.Application.Downloads;
using AILauncher.Application.Models;
using AILauncher.Application.Runtimes;
using AILauncher.Core.Models;
using AILauncher.Core.Runtimes;
using AILauncher.Infrastructure.Database;
using AILauncher.Infrastructure.Processes;
using AILauncher.Infrastructure.Storage;
using AILauncher.Runtime;

namespace AILauncher.Tests;

/// <summary>The Ollama jobs joined as MainWindow joins them, with stubs/ollama where the bootstrapper looks.</summary>
public sealed class OllamaRuntimeTests : IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private readonly TempFolder _folder = new();
    private readonly ProcessManager _processes = new();
    /// <summary>
    /// Chosen free for each test instance and handed both to the provider and to the installer as
    /// its host address.
    /// </summary>
    private readonly int _port = LoopbackServer.FreePort();

    private string Root => _folder.Combine("storage");
    private string Database => _folder.Combine("launcher.db");

    private static ModelDefinition Preset(string ollamaModel) =>
        new("llama3.2-3b", "text", "small", "Llama 3.2 3B", "ollama", 3, 8, 2, "Chat", "ollama", [], ollamaModel);

    private async Task<(OllamaRuntimeProvider Provider, RuntimeManager Runtime, ModelInstallationService Installer)> JoinAsync()
    {
        // Placed in storage/runtimes/ollama, the first folder the bootstrapper checks, under the
        // non-Windows executable name; setting the Unix file mode means these tests need a
        // Unix-like system.
        var stub = Path.Combine(Root, "runtimes", "ollama", "ollama");
        Directory.CreateDirectory(Path.GetDirectoryName(stub)!);
        File.Copy(Path.Combine(Repository.Root, "stubs", "ollama"), stub);
        File.SetUnixFileMode(stub, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var found = await OllamaBootstrapper.EnsureAvailableAsync(CancellationToken.None, Root);
        // Details is used as the failure message, so a failed search shows the folders it tried.
        Assert.True(found.Available, found.Details);
        var provider = new OllamaRuntimeProvider(
            Http, _processes, found.ExecutablePath!, Path.GetDirectoryName(found.ExecutablePath), Path.Combine(Root, "models", "ollama"), _port);
        var installer = new ModelInstallationService(
            new DownloadManager(Http, new SqliteJobStore(Database), new VerifiedFilePromoter()),
            new CommandRunner(),
            new SqliteInstalledModelStore(Database),
            found.ExecutablePath!,
            Path.GetDirectoryName(found.ExecutablePath)!,
            $"127.0.0.1:{_port}");
        return (provider, new RuntimeManager([provider], new SqliteRuntimeStateStore(Database)), installer);
    }

    private Task InstallAsync(ModelInstallationService installer, ModelDefinition model) =>
        installer.InstallAsync(model, new ModelInstallationConsent(model.Id, true), Root, null, CancellationToken.None);

    [Fact]
    public async Task Installing_an_ollama_preset_pulls_it_records_it_and_stops_the_runtime()
    {
        var (provider, runtime, installer) = await JoinAsync();

        // The "install" owner starts the runtime, and releasing it in finally stops the runtime
        // even if the install throws.
        await runtime.AcquireAsync("ollama", "install");
        try { await InstallAsync(installer, Preset("llama3.2:3b")); }
        finally { await runtime.ReleaseAsync("ollama", "install", CancellationToken.None); }

        // Once the last owner has left, both the persisted state and a live health check read
        // Stopped.
        Assert.Equal("ollama", (await new SqliteInstalledModelStore(Database).GetAsync("llama3.2-3b"))?.Runtime);
        Assert.Equal(RuntimeState.Stopped, (await new SqliteRuntimeStateStore(Database).GetAsync("ollama", CancellationToken.None))?.State);
        Assert.Equal(RuntimeState.Stopped, (await provider.HealthCheckAsync(CancellationToken.None)).State);
    }

    [Fact]
    public async Task The_startup_set_lists_the_pulled_model_and_chats_until_released()
    {
        var (provider, runtime, installer) = await JoinAsync();

        // The startup:text owner keeps the runtime up through the install and the chat that
        // follows.
        await runtime.AcquireAsync("ollama", "startup:text");
        await InstallAsync(installer, Preset("llama3.2:3b"));
        Assert.Contains("llama3.2:3b", await provider.ListModelsAsync(CancellationToken.None));
        // A non-streaming chat sent straight to /api/chat; the expected reply contains the user
        // message reversed.
        using var response = await Http.PostAsJsonAsync($"http://127.0.0.1:{_port}/api/chat", new
        {
            model = "llama3.2:3b",
            messages = new[] { new { role = "user", content = "name three rivers" } },
            stream = false,
        });
        response.EnsureSuccessStatusCode();
        using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.Contains("srevir eerht eman", answer.RootElement.GetProperty("message").GetProperty("content").GetString());

        await runtime.ReleaseAsync("ollama", "startup:text");
        Assert.Equal(RuntimeState.Stopped, (await provider.HealthCheckAsync(CancellationToken.None)).State);
    }

    [Fact]
    public async Task A_second_owner_cancelled_while_the_state_is_read_leaves_the_runtime_to_its_first_owner()
    {
        var (provider, runtime, _) = await JoinAsync();
        await runtime.AcquireAsync("ollama", "startup:text");

        using var cancel = new CancellationTokenSource();
        // The wrapped store cancels the token as soon as state is read, so the second manager's
        // acquire is interrupted part-way.
        using var cancelled = new RuntimeManager([provider], new CancellingStateStore(new SqliteRuntimeStateStore(Database), cancel));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled.AcquireAsync("ollama", "install", cancel.Token));

        var state = await new SqliteRuntimeStateStore(Database).GetAsync("ollama", CancellationToken.None);
        // The interrupted acquire must leave the state Running, with startup:text still an owner.
        Assert.Equal(RuntimeState.Running, state?.State);
        Assert.Contains("startup:text", state!.Owners);
        await runtime.ReleaseAsync("ollama", "startup:text");
    }

    /// <summary>The user cancels just as the runtime's state is being read.</summary>
    private sealed class CancellingStateStore(IRuntimeStateStore store, CancellationTokenSource cancel) : IRuntimeStateStore
    {
        /// <summary>
        /// Cancels before forwarding, so the token passed on is already cancelled.
        /// </summary>
        public Task<PersistedRuntimeState?> GetAsync(string runtimeId, CancellationToken cancellationToken)
        {
            cancel.Cancel();
            return store.GetAsync(runtimeId, cancellationToken);
        }

        public Task SaveAsync(PersistedRuntimeState state, CancellationToken cancellationToken) => store.SaveAsync(state, cancellationToken);
    }

    [Fact]
    public async Task A_model_that_ollama_refuses_fails_with_its_message()
    {
        var (_, runtime, installer) = await JoinAsync();

        await runtime.AcquireAsync("ollama", "install");
        // A name the stub refuses fails the install with the stub's message, and no model is
        // recorded.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => InstallAsync(installer, Preset("No Such Model!")));
        await runtime.ReleaseAsync("ollama", "install");

        Assert.Contains("invalid model name", error.Message);
        Assert.Null(await new SqliteInstalledModelStore(Database).GetAsync("llama3.2-3b"));
    }

    [Fact]
    public async Task Without_ollama_nothing_is_found_and_a_runtime_that_cannot_start_is_recorded_failed()
    {
        var found = await OllamaBootstrapper.EnsureAvailableAsync(CancellationToken.None, Root);
        Assert.False(found.Available);
        Assert.Contains(Path.Combine(Root, "runtimes", "ollama"), found.Details);

        // Points the provider at the stub path that was never created; acquiring must throw and
        // leave the persisted state Failed.
        var missing = new OllamaRuntimeProvider(
            Http, _processes, Path.Combine(Root, "runtimes", "ollama", "ollama"), null, Path.Combine(Root, "models", "ollama"), _port);
        using var runtime = new RuntimeManager([missing], new SqliteRuntimeStateStore(Database));
        await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.AcquireAsync("ollama", "startup:text"));
        Assert.Equal(RuntimeState.Failed, (await new SqliteRuntimeStateStore(Database).GetAsync("ollama", CancellationToken.None))?.State);
    }

    public void Dispose()
    {
        _processes.Dispose();
        _folder.Dispose();
    }
}
