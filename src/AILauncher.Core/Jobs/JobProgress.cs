/*
 * Immutable snapshot of a job's byte-transfer progress and state.
 */
namespace AILauncher.Core.Jobs;

public sealed record JobProgress(
    Guid Id,
    string Type,
    JobState State,
    long CompletedBytes,
    long? TotalBytes,
    double BytesPerSecond,
    string? CurrentItem,
    string? Error,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Null unless TotalBytes is positive; 150 of 100 bytes clamps to 100.
    /// </summary>
    public double? Percentage => TotalBytes is > 0
        ? Math.Clamp(CompletedBytes / (double)TotalBytes.Value * 100, 0, 100)
        : null;
}
