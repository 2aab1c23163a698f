/*
 * Reads a version-1 legacy state JSON file into a LegacyState record. It rejects other schema
 * versions, gives missing or non-string text fields their defaults, and clones the settings and
 * install history subtrees so they outlive the parsed document.
 */
using System.Text.Json;

namespace AILauncher.Infrastructure.Migration;

public sealed record LegacyState(
    int SchemaVersion,
    string StorageRoot,
    string Language,
    string Theme,
    bool ServerAccess,
    IReadOnlyDictionary<string, string> ActivePresetByCategory,
    JsonElement? Settings,
    JsonElement? InstallHistory);

public static class LegacyStateImporter
{
    public static async Task<LegacyState> ReadAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        var root = document.RootElement;
        // A missing schemaVersion counts as 1. A non-integer value makes GetInt32 throw.
        var version = root.TryGetProperty("schemaVersion", out var schemaVersion) ? schemaVersion.GetInt32() : 1;
        if (version != 1)
            throw new InvalidDataException($"Unsupported legacy state schema {version}.");
        var presets = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Keys match case-insensitively, so a later key differing only in case overwrites an
        // earlier one. Values that are neither null nor strings make GetString throw.
        if (root.TryGetProperty("activePresetByCategory", out var activePresets) && activePresets.ValueKind == JsonValueKind.Object)
            foreach (var preset in activePresets.EnumerateObject())
                presets[preset.Name] = preset.Value.ValueKind == JsonValueKind.Null ? null : preset.Value.GetString();
        // serverAccess is true only for a literal JSON true. A string "true", a number or absence
        // all give false.
        return new LegacyState(
            version,
            ReadString(root, "storageRoot", "D:\\AI\\Local-AI"),
            ReadString(root, "language", "en"),
            ReadString(root, "theme", "system"),
            root.TryGetProperty("serverAccess", out var serverAccess) && serverAccess.ValueKind == JsonValueKind.True,
            presets,
            Clone(root, "settings"),
            Clone(root, "installHistory"));
    }

    static string ReadString(JsonElement root, string property, string fallback) =>
        root.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;

    /// <summary>
    /// Clone detaches the element from the document, which is disposed when ReadAsync returns.
    /// </summary>
    static JsonElement? Clone(JsonElement root, string property) =>
        root.TryGetProperty(property, out var value) ? value.Clone() : null;
}
