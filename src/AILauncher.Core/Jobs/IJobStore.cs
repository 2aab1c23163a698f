/*
 * Persists job progress looked up by id, lists the jobs that can be recovered, and enumerates the
 * states in a job's lifecycle.
 */
namespace AILauncher.Core.Jobs;

public interface IJobStore
{
    Task SaveAsync(JobProgress job, CancellationToken cancellationToken);
    Task<JobProgress?> FindAsync(Guid id, CancellationToken cancellationToken);
    Task<IReadOnlyList<JobProgress>> ListRecoverableAsync(CancellationToken cancellationToken);
}

public enum JobState
{
    Queued,
    Running,
    Paused,
    Completed,
    Failed,
    Cancelled
}
