using System.Text.Json;
using System.Text.Json.Serialization;

namespace AILauncher.Core.Models;

/// <summary>
/// A single downloadable file within a model preset.
/// </summary>
public sealed record ModelFile(
    string Path,
    double MinGB = 0,
    long? Size = null,
    string? Sha256 = null,
    string? Url = null);

/// <summary>
/// A fully resolved model definition with everything the launcher needs
/// to check hardware compatibility, download files, and warn about licenses.
/// </summary>
public sealed record ModelDefinition(
    string Id,
    string Category,
    string Tier,
    string Name,
    string Runtime,
    double VramGB,
    double RamGB,
    double DiskGB,
    string Purpose,
    string Source,
    IReadOnlyList<ModelFile> Files,
    string? OllamaModel = null,
    string? Dependencies = null,
    string? Developer = null,
    string? Version = null,
    IReadOnlyList<string>? Capabilities = null,
    ModelRequirements? Requirements = null,
    ModelLicense? License = null);

/// <summary>
/// JSON serialization context for model manifests, with case-insensitive property matching.
/// </summary>
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(ModelManifest))]
public sealed partial class ModelManifestJsonContext : JsonSerializerContext
{
}

/// <summary>
/// Top-level container for a model manifest.
/// </summary>
public sealed record ModelManifest(
    int SchemaVersion,
    IReadOnlyList<string> Categories,
    IReadOnlyList<ModelDefinition> Presets);
