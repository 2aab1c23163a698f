using Microsoft.Data.Sqlite;

namespace AILauncher.Infrastructure.Database;

/// <summary>Opens the launcher's single SQLite file, creating a store's table when it is missing.</summary>
internal static class SqliteDatabase
{
    public static async Task<SqliteConnection> OpenAsync(string databasePath, string schema, CancellationToken cancellationToken)
    {
        // Building the connection string through the builder keeps a path containing ';' or '='
        // from breaking the string.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString());
        try
        {
            await connection.OpenAsync(cancellationToken);
            // The schema runs on every open, and CREATE TABLE IF NOT EXISTS keeps repeats
            // harmless. The caller owns the returned connection.
            await using var command = connection.Command(schema);
            await command.ExecuteNonQueryAsync(cancellationToken);
            return connection;
        }
        catch
        {
            // The caller never receives the connection on failure, so it is disposed here.
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>Creates a command whose parameters are named $p0, $p1, ... in the order given.</summary>
    public static SqliteCommand Command(this SqliteConnection connection, string sql, params object?[] values)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        for (var index = 0; index < values.Length; index++)
            command.Parameters.AddWithValue($"$p{index}", values[index] ?? DBNull.Value);
        return command;
    }

    /// <summary>
    /// The round-trip format keeps the offset and full precision, so ReadTimestamp restores the
    /// same instant.
    /// </summary>
    public static string Timestamp(DateTimeOffset value) => value.ToString("O");

    public static DateTimeOffset ReadTimestamp(SqliteDataReader reader, int ordinal) =>
        DateTimeOffset.Parse(reader.GetString(ordinal), System.Globalization.CultureInfo.InvariantCulture);
}
