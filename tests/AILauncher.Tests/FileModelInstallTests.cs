/*
 * Integration tests for installing a file-based model. A loopback HTTP server serves random
 * weights and a small config, and a real ModelInstallationService fetches them through the
 * download manager, job store and installed-model store, all sharing one SQLite file. The tests
 * then inspect the jobs table, the storage downloads folder and the final file paths to check
 * success, a checksum mismatch, cancellation mid-download, and skipping a file that already
 * verifies.
 */
using System.Net;
using System.Security.Cryptography;
using AILauncher.Application.Downloads;
using AILauncher.Application.Models;
using AILauncher.Core.Jobs;
using AILauncher.Core.Models;
using AILauncher.Infrastructure.Database;
using AILauncher.Infrastructure.Processes;
using AILauncher.Infrastructure.Storage;
using Microsoft.Data.Sqlite;

namespace AILauncher.Tests;

public sealed class FileModelInstallTests : IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private static readonly byte[] Weights = RandomNumberGenerator.GetBytes(300_000);
    private static readonly byte[] Config = "{\"layers\": 2}"u8.ToArray();
    private readonly TempFolder _folder = new();
    /// <summary>
    /// Holds the stalled response open until Dispose completes it.
    /// </summary>
    private readonly TaskCompletionSource _release = new();
    private readonly List<string> _requests = [];
    private readonly LoopbackServer _server;

    public FileModelInstallTests()
    {
        _server = new LoopbackServer(async context =>
        {
            var path = context.Request.Url!.AbsolutePath;
            // Handlers can run on other threads, so the request log is locked.
            lock (_requests) _requests.Add(path);
            // Every path starting with /weights, /weights-stalled included, serves the weights;
            // any other path serves the config.
            var body = path.StartsWith("/weights") ? Weights : Config;
            context.Response.ContentLength64 = body.Length;
            // Announces the full length but sends only the first 1000 bytes, then waits, keeping
            // the download in progress for the cancel test.
            if (path == "/weights-stalled")
            {
                await context.Response.OutputStream.WriteAsync(body.AsMemory(0, 1000));
                await context.Response.OutputStream.FlushAsync();
                await _release.Task;
            }
            await context.Response.OutputStream.WriteAsync(body);
        });
    }

    private string Root => _folder.Combine("storage");
    private string Database => _folder.Combine("launcher.db");

    /// <summary>
    /// Both files carry their true size and SHA-256 unless a checksum is passed in; the weights URL
    /// can be switched to the stalled path.
    /// </summary>
    private ModelDefinition Model(string weightsPath = "/weights", string? weightsSha = null) => new(
        "demo-files", "image", "small", "Demo", "files", 1, 2, 1, "Testing", "test",
        [
            new ModelFile("models/demo/weights.bin", 0, Weights.Length, weightsSha ?? Sha(Weights), _server.Url(weightsPath).ToString()),
            new ModelFile("models/demo/config.json", 0, Config.Length, Sha(Config), _server.Url("/config").ToString()),
        ]);

    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    private Task InstallAsync(ModelDefinition model, CancellationToken cancellationToken = default) =>
        new ModelInstallationService(
                new DownloadManager(Http, new SqliteJobStore(Database), new VerifiedFilePromoter()),
                new CommandRunner(),
                new SqliteInstalledModelStore(Database),
                string.Empty,
                Root)
            .InstallAsync(model, new ModelInstallationConsent(model.Id, true), Root, null, cancellationToken);

    /// <summary>
    /// Reads the state of every job row directly from SQLite, bypassing the job store, to see
    /// exactly what was persisted.
    /// </summary>
    private List<string> JobStates()
    {
        using var connection = new SqliteConnection($"Data Source={Database}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT state FROM jobs";
        using var reader = command.ExecuteReader();
        List<string> states = [];
        while (reader.Read()) states.Add(reader.GetString(0));
        return states;
    }

    /// <summary>
    /// Unfinished downloads sit in storage/downloads; a missing folder counts as empty.
    /// </summary>
    private string[] PartialFiles() =>
        Directory.Exists(Path.Combine(Root, "downloads")) ? Directory.GetFiles(Path.Combine(Root, "downloads")) : [];

    [Fact]
    public async Task Installs_every_file_verified_and_records_the_model()
    {
        await InstallAsync(Model());

        Assert.Equal(Weights, await File.ReadAllBytesAsync(Path.Combine(Root, "models", "demo", "weights.bin")));
        Assert.Equal(Config, await File.ReadAllBytesAsync(Path.Combine(Root, "models", "demo", "config.json")));
        Assert.Equal(["Completed", "Completed"], JobStates());
        Assert.Empty(PartialFiles());
        var installed = await new SqliteInstalledModelStore(Database).GetAsync("demo-files");
        Assert.Equal("files", installed?.Runtime);
    }

    [Fact]
    public async Task A_wrong_checksum_fails_and_leaves_no_partial_file()
    {
        // Only one job is ever recorded, as Failed, so the config download is never attempted
        // after the weights fail verification.
        await Assert.ThrowsAsync<InvalidDataException>(() => InstallAsync(Model(weightsSha: new string('0', 64))));

        Assert.False(File.Exists(Path.Combine(Root, "models", "demo", "weights.bin")));
        Assert.Empty(PartialFiles());
        Assert.Equal(["Failed"], JobStates());
        Assert.Null(await new SqliteInstalledModelStore(Database).GetAsync("demo-files"));
    }

    [Fact]
    public async Task A_cancelled_install_ends_cancelled_without_its_partial_file()
    {
        using var cancellation = new CancellationTokenSource();
        var install = InstallAsync(Model("/weights-stalled"), cancellation.Token);
        var jobs = new SqliteJobStore(Database);
        // Waits until the database exists and the weights job is listed as recoverable, which
        // shows the stalled download has started.
        while (!File.Exists(Database) || (await jobs.ListRecoverableAsync(CancellationToken.None)).Count == 0)
            await Task.Delay(20);
        Assert.Equal(JobState.Running, (await jobs.ListRecoverableAsync(CancellationToken.None)).Single().State);

        cancellation.Cancel();

        // The job ends Cancelled, is no longer recoverable, and its partial file is removed.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => install);
        Assert.Equal(["Cancelled"], JobStates());
        Assert.Empty(await jobs.ListRecoverableAsync(CancellationToken.None));
        Assert.Empty(PartialFiles());
    }

    [Fact]
    public async Task An_already_verified_file_is_not_downloaded_again()
    {
        // With the exact weights already at the final path, the install must verify them on disk
        // and request only /config.
        Directory.CreateDirectory(Path.Combine(Root, "models", "demo"));
        await File.WriteAllBytesAsync(Path.Combine(Root, "models", "demo", "weights.bin"), Weights);

        await InstallAsync(Model());

        Assert.Equal(["/config"], _requests);
    }

    public void Dispose()
    {
        // Completing the stalled response first means no handler is left waiting when the server
        // is disposed.
        _release.TrySetResult();
        _server.Dispose();
        _folder.Dispose();
    }
}
