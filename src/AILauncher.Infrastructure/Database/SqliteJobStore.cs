using AILauncher.Core.Jobs;
using Microsoft.Data.Sqlite;

namespace AILauncher.Infrastructure.Database;

public sealed class SqliteJobStore(string databasePath) : IJobStore
{
    /// <summary>
    /// The id column has no NOCASE. Guids are always written in the lowercase "D" form, so lookups
    /// still match.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS jobs (
            id TEXT PRIMARY KEY,
            type TEXT NOT NULL,
            state TEXT NOT NULL,
            completed_bytes INTEGER NOT NULL,
            total_bytes INTEGER NULL,
            bytes_per_second REAL NOT NULL,
            current_item TEXT NULL,
            error TEXT NULL,
            updated_at TEXT NOT NULL)
        """;
    private const string Columns = "id, type, state, completed_bytes, total_bytes, bytes_per_second, current_item, error, updated_at";

    public async Task SaveAsync(JobProgress job, CancellationToken cancellationToken)
    {
        await using var connection = await SqliteDatabase.OpenAsync(databasePath, Schema, cancellationToken);
        // A job has one row, and every save replaces it whole, so the latest progress wins.
        // Parameters must follow the order in Columns.
        await using var command = connection.Command(
            $"INSERT OR REPLACE INTO jobs ({Columns}) VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6, $p7, $p8)",
            job.Id.ToString("D"),
            job.Type,
            job.State.ToString(),
            job.CompletedBytes,
            job.TotalBytes,
            job.BytesPerSecond,
            job.CurrentItem,
            job.Error,
            SqliteDatabase.Timestamp(job.UpdatedAt));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// The primary key allows at most one row, so this returns the job or null.
    /// </summary>
    public async Task<JobProgress?> FindAsync(Guid id, CancellationToken cancellationToken) =>
        (await QueryAsync($"SELECT {Columns} FROM jobs WHERE id = $p0", cancellationToken, id.ToString("D"))).SingleOrDefault();

    /// <summary>
    /// Jobs still Queued, Running or Paused can be resumed. They are ordered by the stored
    /// timestamp text, oldest first.
    /// </summary>
    public Task<IReadOnlyList<JobProgress>> ListRecoverableAsync(CancellationToken cancellationToken) =>
        QueryAsync(
            $"SELECT {Columns} FROM jobs WHERE state IN ($p0, $p1, $p2) ORDER BY updated_at",
            cancellationToken,
            nameof(JobState.Queued),
            nameof(JobState.Running),
            nameof(JobState.Paused));

    private async Task<IReadOnlyList<JobProgress>> QueryAsync(string sql, CancellationToken cancellationToken, params object?[] values)
    {
        await using var connection = await SqliteDatabase.OpenAsync(databasePath, Schema, cancellationToken);
        await using var command = connection.Command(sql, values);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        List<JobProgress> jobs = [];
        while (await reader.ReadAsync(cancellationToken))
            jobs.Add(Read(reader));
        return jobs;
    }

    /// <summary>
    /// Ordinals follow the column order in Columns.
    /// </summary>
    private static JobProgress Read(SqliteDataReader reader) => new(
        Guid.Parse(reader.GetString(0)),
        reader.GetString(1),
        Enum.Parse<JobState>(reader.GetString(2)),
        reader.GetInt64(3),
        reader.IsDBNull(4) ? null : reader.GetInt64(4),
        reader.GetDouble(5),
        reader.IsDBNull(6) ? null : reader.GetString(6),
        reader.IsDBNull(7) ? null : reader.GetString(7),
        SqliteDatabase.ReadTimestamp(reader, 8));
}
