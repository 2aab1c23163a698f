/*
 * Immutable records describing a runtime's timestamped health check and the state saved for it.
 */
using System;
using System.Collections.Generic;

namespace AILauncher.Core.Runtimes;

public sealed record RuntimeHealth(RuntimeState State, string? Message, DateTimeOffset CheckedAt);

/// <summary>
/// ProcessId may be null, and Owners holds a read-only set of owner strings.
/// </summary>
public sealed record PersistedRuntimeState(
    string RuntimeId,
    RuntimeState State,
    int? ProcessId,
    IReadOnlySet<string> Owners,
    DateTimeOffset UpdatedAt);
