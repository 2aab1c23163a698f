/*
 * Tests loading the model catalogue manifest: a valid hand-written file, the shipped catalogue in
 * the app folder, and broken manifests that must each be refused with InvalidDataException.
 * Manifest and Preset build the JSON text, and any Preset argument can be swapped for a bad value.
 */
using AILauncher.Application.Models;

namespace AILauncher.Tests;

public sealed class ModelCatalogTests
{
    private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// The $$ raw string marks holes with double braces, so the JSON's single braces stay literal.
    /// </summary>
    private static string Manifest(string presets, int schema = 1) =>
        $$"""{ "schemaVersion": {{schema}}, "categories": ["text", "image"], "presets": [{{presets}}] }""";

    private static string Preset(string id = "demo-model", string category = "text", string sha = Sha, string url = "https://example.test/a.bin") =>
        $$"""
        { "id": "{{id}}", "category": "{{category}}", "tier": "small", "name": "Demo", "runtime": "files",
          "vramGB": 2, "ramGB": 4, "diskGB": 1, "purpose": "Testing", "source": "test",
          "files": [ { "path": "models/demo/a.bin", "size": 3, "sha256": "{{sha}}", "url": "{{url}}" } ] }
        """;

    [Fact]
    public async Task LoadAsync_reads_a_valid_manifest_file()
    {
        using var folder = new TempFolder();
        var path = folder.Combine("models.manifest.json");
        // The second preset uses the ollama runtime, with no files and a named Ollama model.
        await File.WriteAllTextAsync(path, Manifest(Preset() + ","
            + """{ "id": "llama3.2-3b", "category": "text", "tier": "small", "name": "Llama", "runtime": "ollama", "vramGB": 3, "ramGB": 8, "diskGB": 2, "purpose": "Chat", "source": "ollama", "files": [], "ollamaModel": "llama3.2:3b" }"""));

        var manifest = await ModelCatalogService.LoadAsync(path);

        Assert.Equal(["demo-model", "llama3.2-3b"], manifest.Presets.Select(preset => preset.Id));
        Assert.Equal(3, manifest.Presets[0].Files[0].Size);
        Assert.Equal("llama3.2:3b", manifest.Presets[1].OllamaModel);
    }

    [Fact]
    public async Task The_shipped_catalogue_loads_with_ollama_presets()
    {
        var manifest = await ModelCatalogService.LoadAsync(Path.Combine(Repository.App, "models.manifest.json"));

        Assert.NotEmpty(manifest.Presets);
        // Every shipped preset must name an Ollama model with a colon-separated tag, such as
        // llama3.2:3b.
        Assert.All(manifest.Presets, preset => Assert.Contains(":", preset.OllamaModel));
    }

    /// <summary>
    /// Each entry breaks one rule: unparseable JSON, schema 2, an id repeated in another case, an
    /// id with a space and capitals, an unknown category, a short checksum, an ftp URL, and an
    /// ollama preset without ollamaModel.
    /// </summary>
    public static TheoryData<string> InvalidManifests => new()
    {
        "{ not json",
        Manifest(Preset(), schema: 2),
        Manifest(Preset() + "," + Preset(id: "DEMO-MODEL")),
        Manifest(Preset(id: "Bad Id")),
        Manifest(Preset(category: "audio")),
        Manifest(Preset(sha: "abc123")),
        Manifest(Preset(url: "ftp://example.test/a.bin")),
        Manifest("""{ "id": "ollama-missing", "category": "text", "tier": "small", "name": "X", "runtime": "ollama", "vramGB": 0, "ramGB": 1, "diskGB": 1, "purpose": "X", "source": "ollama", "files": [] }"""),
    };

    [Theory]
    [MemberData(nameof(InvalidManifests))]
    public async Task LoadAsync_rejects_a_bad_manifest_with_InvalidDataException(string json)
    {
        using var folder = new TempFolder();
        var path = folder.Combine("models.manifest.json");
        await File.WriteAllTextAsync(path, json);

        await Assert.ThrowsAsync<InvalidDataException>(() => ModelCatalogService.LoadAsync(path));
    }
}
