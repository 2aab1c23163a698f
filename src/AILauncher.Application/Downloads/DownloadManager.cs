/*
 * Streams one file to a temporary path, then has the promoter check its size and SHA-256 and place
 * it under the storage root, saving job progress along the way. A destination the promoter already
 * reports as verified is skipped with no job record at all. On any error the partial file is
 * deleted, a Cancelled or Failed state with the message is saved, and the exception is rethrown.
 */
using System.Diagnostics;
using AILauncher.Core.Jobs;
using AILauncher.Core.Storage;

namespace AILauncher.Application.Downloads;

public sealed record DownloadRequest(
    Guid JobId,
    Uri Source,
    string TemporaryFile,
    string StorageRoot,
    string RelativeDestination,
    long ExpectedSize,
    string ExpectedSha256);

public sealed class DownloadManager(HttpClient http, IJobStore jobs, IVerifiedFilePromoter promoter)
{
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(500);

    public async Task DownloadAsync(DownloadRequest request, CancellationToken cancellationToken)
    {
        var existing = await promoter.InspectAsync(
            request.StorageRoot, request.RelativeDestination, request.ExpectedSize, request.ExpectedSha256, cancellationToken);
        if (existing == VerifiedArtifactState.Verified)
            return;

        long completed = 0;
        var clock = Stopwatch.StartNew();
        // The local function reads completed and clock at each call, so every save reports the
        // current byte count. Speed is bytes per elapsed second, and the 0.001 floor avoids
        // dividing by zero: 10,000,000 bytes after 2 s gives 5,000,000.
        Task SaveAsync(JobState state, string? error, CancellationToken token) => jobs.SaveAsync(
            new JobProgress(
                request.JobId,
                "download",
                state,
                completed,
                request.ExpectedSize,
                completed / Math.Max(clock.Elapsed.TotalSeconds, 0.001),
                request.RelativeDestination,
                error,
                DateTimeOffset.UtcNow),
            token);

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(request.TemporaryFile))!);
        try
        {
            await SaveAsync(JobState.Running, null, cancellationToken);
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // instead of being buffered in memory.
            using (var response = await http.GetAsync(request.Source, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var target = new FileStream(
                    request.TemporaryFile, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
                var buffer = new byte[81920];
                var lastSaved = TimeSpan.Zero;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    completed += read;
                    // For example, with chunks at 0.3 s and 0.6 s only the second one saves, and
                    // the next save waits until 1.1 s.
                    if (clock.Elapsed - lastSaved >= ProgressInterval)
                    {
                        lastSaved = clock.Elapsed;
                        await SaveAsync(JobState.Running, null, cancellationToken);
                    }
                }
            }

            await promoter.PromoteAsync(
                request.TemporaryFile,
                request.StorageRoot,
                request.RelativeDestination,
                request.ExpectedSize,
                request.ExpectedSha256,
                cancellationToken);
            // CancellationToken.None lets the Completed state be written even if cancellation
            // arrives after promotion.
            await SaveAsync(JobState.Completed, null, CancellationToken.None);
        }
        catch (Exception error)
        {
            File.Delete(request.TemporaryFile);
            // A cancellation that does not come from the caller's token, such as an HttpClient
            // timeout, is recorded as Failed.
            await SaveAsync(
                error is OperationCanceledException && cancellationToken.IsCancellationRequested ? JobState.Cancelled : JobState.Failed,
                error.Message,
                CancellationToken.None);
            throw;
        }
    }
}
