/*
 * Plain records describing a process to launch, a finished command's outcome, and a started
 * process.
 */
namespace AILauncher.Core.Processes;

public sealed record CommandResult(int ExitCode, string StandardOutput, string StandardError)
{
    /// <summary>
    /// Only exit code zero counts as success.
    /// </summary>
    public bool Succeeded => ExitCode == 0;
}

public sealed record ProcessSpec(
    string Executable,
    IReadOnlyList<string> Arguments,
    string WorkingDirectory,
    IReadOnlyDictionary<string, string>? Environment = null);

public sealed record ManagedProcess(int ProcessId, DateTimeOffset StartedAt, string Executable);
