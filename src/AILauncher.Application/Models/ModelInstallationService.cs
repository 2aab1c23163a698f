/*
 * Installs a catalog model once the consent names the same model id and, where the license demands
 * it, accepts the license. Ollama-runtime models are fetched by running the Ollama executable to
 * pull and then show the model. Other models have each listed file downloaded and verified through
 * DownloadManager. An installed-model record is saved only after the install path finishes without
 * throwing.
 */
using AILauncher.Application.Downloads;
using AILauncher.Core.Models;
using AILauncher.Core.Processes;

namespace AILauncher.Application.Models;

public sealed record ModelInstallationConsent(
    string ModelId,
    bool LicenseAccepted);

public sealed class ModelInstallationService(
    DownloadManager downloads,
    ICommandRunner commands,
    IInstalledModelStore installedModels,
    string ollamaExecutable,
    string workingDirectory,
    string? ollamaHost = null)
{
    public async Task InstallAsync(
        ModelDefinition model,
        ModelInstallationConsent consent,
        string storageRoot,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        if (!string.Equals(model.Id, consent.ModelId, StringComparison.Ordinal))
            throw new InvalidOperationException("Installation consent does not match the selected model.");
        if (model.License?.RequiresAcceptance == true && !consent.LicenseAccepted)
            throw new InvalidOperationException("The model license must be accepted before installation.");
        // The runtime name is compared case-insensitively, so "Ollama" also takes the command
        // path.
        if (string.Equals(model.Runtime, "ollama", StringComparison.OrdinalIgnoreCase))
            await InstallOllamaAsync(model, cancellationToken);
        else
            await InstallFilesAsync(model, storageRoot, progress, cancellationToken);
        // The same timestamp fills both date fields of the record.
        var now = DateTimeOffset.UtcNow;
        await installedModels.SaveAsync(
            new InstalledModel(model.Id, model.Version, model.Runtime, now, now),
            cancellationToken);
    }

    private async Task InstallOllamaAsync(ModelDefinition model, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(model.OllamaModel))
            throw new InvalidDataException("Ollama model name is missing.");
        var pull = await commands.RunAsync(
            new(ollamaExecutable, ["pull", model.OllamaModel], workingDirectory, OllamaEnvironment()),
            cancellationToken);
        if (!pull.Succeeded)
            throw new InvalidOperationException($"Ollama could not install the model. {pull.StandardError.Trim()}");
        // Show runs after a successful pull, so a model that show cannot find still fails the
        // install.
        var verify = await commands.RunAsync(
            new(ollamaExecutable, ["show", model.OllamaModel], workingDirectory, OllamaEnvironment()),
            cancellationToken);
        if (!verify.Succeeded)
            throw new InvalidOperationException($"Ollama downloaded the model but could not verify it. {verify.StandardError.Trim()}");
    }

    /// <summary>
    /// Returns null, not an empty map, when no host is configured; otherwise OLLAMA_HOST is set for
    /// both commands.
    /// </summary>
    private Dictionary<string, string>? OllamaEnvironment() =>
        ollamaHost is null ? null : new(StringComparer.Ordinal) { ["OLLAMA_HOST"] = ollamaHost };

    private async Task InstallFilesAsync(
        ModelDefinition model,
        string storageRoot,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        if (model.Files.Count == 0)
            throw new InvalidDataException("Model has no installable files.");
        var completed = 0;
        foreach (var file in model.Files)
        {
            // Each file is checked inside the loop, so files listed earlier have already been
            // downloaded when a later one lacks its URL, size or hash.
            if (file.Url is null || file.Size is null || file.Sha256 is null)
                throw new InvalidDataException($"Model file '{file.Path}' is missing a verified source.");
            // The new id serves as the download job id and as the temporary file name: 32 hex
            // digits plus .partial, in the downloads folder under the storage root.
            var id = Guid.NewGuid();
            await downloads.DownloadAsync(
                new(
                    id,
                    new Uri(file.Url),
                    Path.Combine(storageRoot, "downloads", $"{id:N}.partial"),
                    storageRoot,
                    file.Path,
                    file.Size.Value,
                    file.Sha256),
                cancellationToken);
            completed++;
            // Progress counts files, not bytes: with three files it reports about 33.3, 66.7 and
            // 100.
            progress?.Report(completed / (double)model.Files.Count * 100);
        }
    }
}
