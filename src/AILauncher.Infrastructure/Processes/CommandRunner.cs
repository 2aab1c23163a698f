using AILauncher.Core.Processes;

namespace AILauncher.Infrastructure.Processes;

/// <summary>Runs a command to its end and returns its exit code and output.</summary>
public sealed class CommandRunner : ICommandRunner
{
    public async Task<CommandResult> RunAsync(ProcessSpec spec, CancellationToken cancellationToken)
    {
        using var process = ProcessManager.StartProcess(spec);
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }
        return new CommandResult(process.ExitCode, await output, await error);
    }
}
