namespace AILauncher.Infrastructure.Diagnostics;

/// <summary>Appends errors, with where they happened, to crash.log in the given folder.</summary>
public sealed class CrashLogWriter(string directory)
{
    /// <summary>
    /// The lock is static, so appends from every instance in the process are serialized, even for
    /// different folders.
    /// </summary>
    private static readonly object Gate = new();

    public void Write(string source, Exception exception)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(directory);
            // Exception text includes the stack trace. The blank line separates entries.
            File.AppendAllText(Path.Combine(directory, "crash.log"), $"{DateTimeOffset.UtcNow:O} [{source}] {exception}{Environment.NewLine}{Environment.NewLine}");
        }
    }
}
