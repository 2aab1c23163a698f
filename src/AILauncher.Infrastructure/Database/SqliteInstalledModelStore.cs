using AILauncher.Core.Models;

namespace AILauncher.Infrastructure.Database;

public sealed class SqliteInstalledModelStore(string databasePath) : IInstalledModelStore
{
    /// <summary>
    /// COLLATE NOCASE makes lookup, replace and delete ignore the case of ids, as the manifest
    /// validator does.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS installed_models (
            id TEXT PRIMARY KEY COLLATE NOCASE,
            version TEXT NULL,
            runtime TEXT NOT NULL,
            installed_at TEXT NOT NULL,
            verified_at TEXT NOT NULL)
        """;

    public async Task<InstalledModel?> GetAsync(string modelId, CancellationToken cancellationToken = default)
    {
        await using var connection = await SqliteDatabase.OpenAsync(databasePath, Schema, cancellationToken);
        await using var command = connection.Command(
            "SELECT id, version, runtime, installed_at, verified_at FROM installed_models WHERE id = $p0",
            modelId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // No row means the model is not installed, so the method returns null.
        if (!await reader.ReadAsync(cancellationToken))
            return null;
        return new InstalledModel(
            reader.GetString(0),
            reader.IsDBNull(1) ? null : reader.GetString(1),
            reader.GetString(2),
            SqliteDatabase.ReadTimestamp(reader, 3),
            SqliteDatabase.ReadTimestamp(reader, 4));
    }

    public async Task SaveAsync(InstalledModel model, CancellationToken cancellationToken)
    {
        await using var connection = await SqliteDatabase.OpenAsync(databasePath, Schema, cancellationToken);
        // INSERT OR REPLACE rewrites the whole row, installed_at included. To keep the original
        // install time, pass the stored InstalledAt back in.
        await using var command = connection.Command(
            "INSERT OR REPLACE INTO installed_models (id, version, runtime, installed_at, verified_at) VALUES ($p0, $p1, $p2, $p3, $p4)",
            model.Id,
            model.Version,
            model.Runtime,
            SqliteDatabase.Timestamp(model.InstalledAt),
            SqliteDatabase.Timestamp(model.VerifiedAt));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task RemoveAsync(string modelId, CancellationToken cancellationToken)
    {
        await using var connection = await SqliteDatabase.OpenAsync(databasePath, Schema, cancellationToken);
        // Removing an id that is not stored does nothing.
        await using var command = connection.Command("DELETE FROM installed_models WHERE id = $p0", modelId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
