using System.Text.Json;

namespace AILauncher.Core.Models;

/// <summary>
/// Parses a model manifest and rejects anything the launcher cannot install safely.
/// </summary>
public static class ModelManifestValidator
{
    private const int SupportedSchemaVersion = 1;

    public static ModelManifest ParseAndValidate(string json)
    {
        ModelManifest? manifest;
        try
        {
            // A JSON literal null deserializes to a null manifest, and the next check rejects it.
            manifest = JsonSerializer.Deserialize(json, ModelManifestJsonContext.Default.ModelManifest);
        }
        catch (JsonException error)
        {
            throw new InvalidDataException($"Model manifest is not valid JSON. {error.Message}", error);
        }

        // Categories and presets must both be present, though either list may be empty.
        if (manifest?.Categories is null || manifest.Presets is null)
            throw new InvalidDataException("Model manifest must list categories and presets.");
        if (manifest.SchemaVersion != SupportedSchemaVersion)
            throw new InvalidDataException($"Unsupported model manifest schema {manifest.SchemaVersion}.");

        // Categories and ids compare ignoring case, so "Chat" and "chat" count as the same and the
        // second is reported as a duplicate.
        var categories = new HashSet<string>(manifest.Categories, StringComparer.OrdinalIgnoreCase);
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var preset in manifest.Presets)
        {
            if (preset.Id is null || !AilRegex.InstanceName().IsMatch(preset.Id))
                throw new InvalidDataException($"Model id '{preset.Id}' is not valid.");
            if (!ids.Add(preset.Id))
                throw new InvalidDataException($"Model id '{preset.Id}' is listed more than once.");
            if (preset.Category is null || !categories.Contains(preset.Category))
                throw new InvalidDataException($"Model '{preset.Id}' has unknown category '{preset.Category}'.");
            // Only presets whose runtime is ollama, in any case, must name an Ollama model.
            if (string.Equals(preset.Runtime, "ollama", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(preset.OllamaModel))
                throw new InvalidDataException($"Ollama model '{preset.Id}' does not name its Ollama model.");
            // Files may be absent. Each file's Sha256 and Url are optional and are checked only
            // when present.
            foreach (var file in preset.Files ?? [])
            {
                if (file.Sha256 is not null && !AilRegex.Sha256Hex().IsMatch(file.Sha256))
                    throw new InvalidDataException($"Model '{preset.Id}' file '{file.Path}' has a malformed SHA-256.");
                // Only absolute http or https URLs pass. Relative paths and other schemes such as
                // file are rejected.
                if (file.Url is not null
                    && (!Uri.TryCreate(file.Url, UriKind.Absolute, out var url)
                        || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps)))
                    throw new InvalidDataException($"Model '{preset.Id}' file '{file.Path}' has an invalid URL.");
            }
        }

        return manifest;
    }
}
