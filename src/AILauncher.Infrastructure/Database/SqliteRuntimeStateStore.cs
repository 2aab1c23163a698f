using System.Text.Json;
using AILauncher.Core.Runtimes;

namespace AILauncher.Infrastructure.Database;

public sealed class SqliteRuntimeStateStore(string databasePath) : IRuntimeStateStore
{
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS runtime_states (
            runtime_id TEXT PRIMARY KEY COLLATE NOCASE,
            state TEXT NOT NULL,
            process_id INTEGER NULL,
            owners TEXT NOT NULL,
            updated_at TEXT NOT NULL)
        """;

    public async Task<PersistedRuntimeState?> GetAsync(string runtimeId, CancellationToken cancellationToken)
    {
        await using var connection = await SqliteDatabase.OpenAsync(databasePath, Schema, cancellationToken);
        await using var command = connection.Command(
            "SELECT runtime_id, state, process_id, owners, updated_at FROM runtime_states WHERE runtime_id = $p0",
            runtimeId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;
        return new PersistedRuntimeState(
            reader.GetString(0),
            Enum.Parse<RuntimeState>(reader.GetString(1)),
            reader.IsDBNull(2) ? null : reader.GetInt32(2),
            new HashSet<string>(JsonSerializer.Deserialize<string[]>(reader.GetString(3)) ?? [], StringComparer.OrdinalIgnoreCase),
            SqliteDatabase.ReadTimestamp(reader, 4));
    }

    public async Task SaveAsync(PersistedRuntimeState state, CancellationToken cancellationToken)
    {
        await using var connection = await SqliteDatabase.OpenAsync(databasePath, Schema, cancellationToken);
        await using var command = connection.Command(
            "INSERT OR REPLACE INTO runtime_states (runtime_id, state, process_id, owners, updated_at) VALUES ($p0, $p1, $p2, $p3, $p4)",
            state.RuntimeId,
            state.State.ToString(),
            state.ProcessId,
            JsonSerializer.Serialize(state.Owners.ToArray()),
            SqliteDatabase.Timestamp(state.UpdatedAt));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
