using AILauncher.Core.Configuration;

namespace AILauncher.Infrastructure.Database;

public sealed class SqliteConfigurationService(string databasePath) : IConfigurationService
{
    /// <summary>
    /// Keys use SQLite's default binary collation, so they are case-sensitive, unlike the model and
    /// runtime tables. Each call opens its own connection.
    /// </summary>
    private const string Schema = "CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL)";

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        await using var connection = await SqliteDatabase.OpenAsync(databasePath, Schema, cancellationToken);
        await using var command = connection.Command("SELECT value FROM settings WHERE key = $p0", key);
        // A missing key yields null, and so does a value that is not text.
        return await command.ExecuteScalarAsync(cancellationToken) as string;
    }

    public async Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        await using var connection = await SqliteDatabase.OpenAsync(databasePath, Schema, cancellationToken);
        // This is an upsert: a new key is inserted, and an existing key has only its value
        // replaced.
        await using var command = connection.Command(
            "INSERT INTO settings (key, value) VALUES ($p0, $p1) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            key,
            value);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task RemoveAsync(string key, CancellationToken cancellationToken)
    {
        await using var connection = await SqliteDatabase.OpenAsync(databasePath, Schema, cancellationToken);
        await using var command = connection.Command("DELETE FROM settings WHERE key = $p0", key);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
