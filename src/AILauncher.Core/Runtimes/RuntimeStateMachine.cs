/*
 * Checks runtime lifecycle changes against a fixed table of allowed next states. CanTransition
 * returns the answer, and EnsureTransition throws InvalidOperationException when a change is not
 * allowed.
 */
namespace AILauncher.Core.Runtimes;

public static class RuntimeStateMachine
{
    /// <summary>
    /// Unknown can move to every other state except Stopping, and Stopped can only go to Starting
    /// or Unknown.
    /// </summary>
    private static readonly IReadOnlyDictionary<RuntimeState, RuntimeState[]> Allowed = new Dictionary<RuntimeState, RuntimeState[]>
    {
        [RuntimeState.Stopped] = [RuntimeState.Starting, RuntimeState.Unknown],
        [RuntimeState.Starting] = [RuntimeState.Running, RuntimeState.Degraded, RuntimeState.Failed, RuntimeState.Stopping],
        [RuntimeState.Running] = [RuntimeState.Degraded, RuntimeState.Stopping, RuntimeState.Failed, RuntimeState.Unknown],
        [RuntimeState.Degraded] = [RuntimeState.Running, RuntimeState.Stopping, RuntimeState.Failed, RuntimeState.Unknown],
        [RuntimeState.Stopping] = [RuntimeState.Stopped, RuntimeState.Failed, RuntimeState.Unknown],
        [RuntimeState.Failed] = [RuntimeState.Starting, RuntimeState.Stopped, RuntimeState.Unknown],
        [RuntimeState.Unknown] = [RuntimeState.Stopped, RuntimeState.Starting, RuntimeState.Running, RuntimeState.Degraded, RuntimeState.Failed]
    };

    /// <summary>
    /// Staying in the same state always passes. For example, Stopped to Stopped is accepted, but
    /// Stopped to Running is rejected because Running is not in Stopped's list.
    /// </summary>
    public static bool CanTransition(RuntimeState current, RuntimeState next) =>
        current == next || Allowed[current].Contains(next);

    public static void EnsureTransition(RuntimeState current, RuntimeState next)
    {
        if (!CanTransition(current, next))
        {
            throw new InvalidOperationException($"Runtime cannot transition from {current} to {next}.");
        }
    }
}
