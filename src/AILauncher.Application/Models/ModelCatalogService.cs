/*
 * Reads a manifest file as text and passes it to ModelManifestValidator, which parses and
 * validates it into a ModelManifest.
 */
using AILauncher.Core.Models;

namespace AILauncher.Application.Models;

public static class ModelCatalogService
{
    public static async Task<ModelManifest> LoadAsync(
        string manifestPath,
        CancellationToken cancellationToken = default)
    {
        var json = await File.ReadAllTextAsync(manifestPath, cancellationToken);
        return ModelManifestValidator.ParseAndValidate(json);
    }
}
