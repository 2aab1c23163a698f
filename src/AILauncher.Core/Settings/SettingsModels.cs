using System.Text.Json.Serialization;

namespace AILauncher.Core.Settings;

/// <summary>Generation parameters; nullable fields denote inheritance from a higher layer.</summary>
public sealed record GenerationSettings(
    double? Temperature,
    double? TopP,
    int? MaxTokens,
    int? Seed,
    int? ContextLength)
{
    /// <summary>Returns this layer merged with a child layer
    /// (child overrides parent where set).</summary>
    public GenerationSettings Merge(GenerationSettings? child)
        => child is null ? this : new GenerationSettings(
            child.Temperature ?? Temperature,
            child.TopP ?? TopP,
            child.MaxTokens ?? MaxTokens,
            child.Seed ?? Seed,
            child.ContextLength ?? ContextLength);
}

/// <summary>Final resolved settings.</summary>
public sealed record ResolvedModelSettings(string? SystemPrompt, GenerationSettings Generation);

/// <summary>Pure resolution: Global -> Category -> Model -> Session.</summary>
public static class SettingsResolver
{
    public static ResolvedModelSettings Resolve(
        string? globalPrompt, GenerationSettings global,
        string? categoryPrompt, GenerationSettings category,
        string? modelPrompt, GenerationSettings model,
        string? sessionPrompt = null, GenerationSettings? session = null)
    {
        var prompt = sessionPrompt ?? modelPrompt ?? categoryPrompt ?? globalPrompt;
        var generation = global.Merge(category).Merge(model).Merge(session);
        return new ResolvedModelSettings(prompt, generation);
    }
}
