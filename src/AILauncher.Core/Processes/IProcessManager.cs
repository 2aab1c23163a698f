/*
 * ICommandRunner runs a process spec and awaits its CommandResult. IProcessManager starts a
 * long-lived process and then addresses it by process id to check it, stop it or read its recent
 * output.
 */
namespace AILauncher.Core.Processes;

public interface ICommandRunner
{
    Task<CommandResult> RunAsync(ProcessSpec spec, CancellationToken cancellationToken);
}

public interface IProcessManager
{
    Task<ManagedProcess> StartAsync(ProcessSpec spec, CancellationToken cancellationToken);
    Task<bool> IsRunningAsync(int processId, CancellationToken cancellationToken);
    Task StopAsync(int processId, TimeSpan gracefulTimeout, CancellationToken cancellationToken);
    Task<IReadOnlyList<string>> GetOutputAsync(
        int processId,
        int maxLines,
        CancellationToken cancellationToken);
}
