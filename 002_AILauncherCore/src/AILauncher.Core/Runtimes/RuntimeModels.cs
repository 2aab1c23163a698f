using System;
using System.Collections.Generic;

namespace AILauncher.Core.Runtimes;

/// <summary>Runtime lifecycle state, persisted for crash detection and recovery.</summary>
public enum RuntimeState
{
    Uninitialized,      // no runtime installed
    Unhealthy,          // installed but failed the last health check
    Ready,              // installed and verified
    Starting,           // start issued, warm-up in progress
    Running,            // healthy instance alive
    Unloading,          // unload requested, children being released
    Failed,             // start failed (gating reason recorded), not auto-restarted
    Crashed             // instance exited unexpectedly while running (detected on startup)
}

public sealed record RuntimeHealth(RuntimeState State, string? Message, DateTimeOffset CheckedAt);

public sealed record PersistedRuntimeState(
    string RuntimeId,
    RuntimeState State,
    int? ProcessId,
    IReadOnlySet<string> Owners,
    DateTimeOffset UpdatedAt);
