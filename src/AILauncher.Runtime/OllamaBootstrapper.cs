/*
 * Builds a candidate folder list, adds the executable name for the current OS to each folder, and
 * returns at the first path that exists. On a miss, the details list every folder tried, in order.
 * PATH entries are split on the platform separator, with blanks dropped and whitespace trimmed,
 * and a blank storage root is skipped. Everything runs synchronously, so the returned task is
 * already complete; cancellation is checked only once, at the start.
 */
namespace AILauncher.Runtime;

/// <summary>Finds an Ollama executable: the launcher's own runtimes folder, the default Windows install, then PATH.</summary>
public static class OllamaBootstrapper
{
    private static string ExecutableName => OperatingSystem.IsWindows() ? "ollama.exe" : "ollama";

    public static Task<(bool Available, string? ExecutablePath, string Details)> EnsureAvailableAsync(
        CancellationToken cancellationToken,
        string? storageRoot = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        List<string> folders = [];
        if (!string.IsNullOrWhiteSpace(storageRoot))
            folders.Add(Path.Combine(storageRoot, "runtimes", "ollama"));
        if (OperatingSystem.IsWindows())
            folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Ollama"));
        folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        foreach (var folder in folders)
        {
            var candidate = Path.Combine(folder, ExecutableName);
            if (File.Exists(candidate))
                return Task.FromResult<(bool, string?, string)>((true, candidate, $"Ollama found at {candidate}."));
        }

        return Task.FromResult<(bool, string?, string)>((false, null,
            $"Ollama ({ExecutableName}) was not found. Looked in: {string.Join("; ", folders)}."));
    }
}
