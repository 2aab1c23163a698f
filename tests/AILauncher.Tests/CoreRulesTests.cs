/*
 * Unit tests for the core library's pure rules: compatibility grading, layered settings, runtime
 * state transitions, the legacy state.json importer, language normalisation, loopback endpoint
 * checks and job progress percentages. Each test builds its inputs inline; only the importer test
 * touches disk, in a temporary folder.
 */
using System.Net;
using AILauncher.Core.Compatibility;
using AILauncher.Core.Hardware;
using AILauncher.Core.Jobs;
using AILauncher.Core.Localization;
using AILauncher.Core.Models;
using AILauncher.Core.Networking;
using AILauncher.Core.Runtimes;
using AILauncher.Core.Settings;
using AILauncher.Infrastructure.Migration;

namespace AILauncher.Tests;

public sealed class CoreRulesTests
{
    private static readonly ModelDefinition Model = new("demo", "text", "small", "Demo", "ollama", 8, 16, 10, "Chat", "test", []);

    /// <summary>
    /// The RAM value fills both RAM fields and the VRAM value fills both GPU memory fields; a null
    /// VRAM gives a machine with no GPU at all.
    /// </summary>
    private static HardwareProfile Hardware(double ram, double? vram, double storage = 100) =>
        new("Windows", "CPU", 8, 16, ram, ram, vram is null ? [] : [new GpuProfile("NVIDIA", "GPU", vram.Value, vram.Value)], storage);

    /// <summary>
    /// Read against the demo model's 8, 16 and 10: 12 GB of VRAM grades Recommended, 9 Good, 6
    /// Limited, 3 NotRecommended, and no GPU CannotRun. 14 GB of RAM drops the grade to CanRun, and
    /// 5 GB of storage drops it to CannotRun.
    /// </summary>
    [Theory]
    [InlineData(32.0, 12.0, 100.0, CompatibilityLevel.Recommended)]
    [InlineData(32.0, 9.0, 100.0, CompatibilityLevel.Good)]
    [InlineData(14.0, 12.0, 100.0, CompatibilityLevel.CanRun)]
    [InlineData(32.0, 6.0, 100.0, CompatibilityLevel.Limited)]
    [InlineData(32.0, 3.0, 100.0, CompatibilityLevel.NotRecommended)]
    [InlineData(32.0, null, 100.0, CompatibilityLevel.CannotRun)]
    [InlineData(32.0, 12.0, 5.0, CompatibilityLevel.CannotRun)]
    public void CompatibilityEngine_grades_the_hardware(double ram, double? vram, double storage, CompatibilityLevel expected)
    {
        var assessment = CompatibilityEngine.Assess(Model, Hardware(ram, vram, storage));

        Assert.Equal(expected, assessment.Level);
        // Every grade, failing ones included, must carry at least one reason.
        Assert.NotEmpty(assessment.Reasons);
    }

    [Fact]
    public void CompatibilityEngine_subtracts_reserved_vram()
    {
        // 12 GB of VRAM less 6 reserved leaves 6, the same Limited grade as the 6 GB case above.
        Assert.Equal(CompatibilityLevel.Limited, CompatibilityEngine.Assess(Model, Hardware(32, 12), reservedVramGB: 6).Level);
    }

    [Fact]
    public void SettingsResolver_lets_the_nearest_layer_win()
    {
        // Layers run from farthest to nearest, and each field takes the nearest layer's non-null
        // value: temperature 0.1 from the last layer, 1024 and 7 from the third, and 0.9 and 4096
        // from the first. The prompt "model" wins because the nearest layer's prompt is null.
        var resolved = SettingsResolver.Resolve(
            "global", new GenerationSettings(0.7, 0.9, 512, null, 4096),
            null, new GenerationSettings(0.5, null, null, null, null),
            "model", new GenerationSettings(null, null, 1024, 7, null),
            null, new GenerationSettings(0.1, null, null, null, null));

        Assert.Equal("model", resolved.SystemPrompt);
        Assert.Equal(new GenerationSettings(0.1, 0.9, 1024, 7, 4096), resolved.Generation);
    }

    [Fact]
    public void RuntimeStateMachine_allows_only_listed_transitions()
    {
        Assert.True(RuntimeStateMachine.CanTransition(RuntimeState.Stopped, RuntimeState.Starting));
        // A Running-to-Running self-transition is allowed, while Stopped cannot skip Starting.
        Assert.True(RuntimeStateMachine.CanTransition(RuntimeState.Running, RuntimeState.Running));
        Assert.False(RuntimeStateMachine.CanTransition(RuntimeState.Stopped, RuntimeState.Running));
        Assert.Throws<InvalidOperationException>(() => RuntimeStateMachine.EnsureTransition(RuntimeState.Stopping, RuntimeState.Starting));
    }

    [Fact]
    public async Task LegacyStateImporter_reads_version_one_and_rejects_others()
    {
        using var folder = new TempFolder();
        var path = folder.Combine("state.json");
        await File.WriteAllTextAsync(path, """
            { "schemaVersion": 1, "storageRoot": "E:\\Models", "serverAccess": true,
              "activePresetByCategory": { "text": "llama3.2-3b", "image": null }, "settings": { "theme": "dark" } }
            """);

        var state = await LegacyStateImporter.ReadAsync(path, CancellationToken.None);

        Assert.Equal("E:\\Models", state.StorageRoot);
        // Fields absent from the file take defaults: Language is "en" and InstallHistory is null.
        Assert.Equal("en", state.Language);
        Assert.True(state.ServerAccess);
        // The file's lowercase "text" key is read back under "TEXT".
        Assert.Equal("llama3.2-3b", state.ActivePresetByCategory["TEXT"]);
        Assert.Equal("dark", state.Settings?.GetProperty("theme").GetString());
        Assert.Null(state.InstallHistory);

        await File.WriteAllTextAsync(path, """{ "schemaVersion": 2 }""");
        await Assert.ThrowsAsync<InvalidDataException>(() => LegacyStateImporter.ReadAsync(path, CancellationToken.None));
    }

    [Fact]
    public void SupportedLanguages_normalizes_to_a_known_lowercase_language()
    {
        // Upper-case "UK" maps to "uk", and the unsupported "fr" falls back to "en".
        Assert.Equal("uk", SupportedLanguages.Normalize("UK"));
        Assert.Equal("en", SupportedLanguages.Normalize("fr"));
    }

    [Fact]
    public void ServiceEndpoint_builds_urls_and_refuses_non_loopback_binding()
    {
        Assert.Equal(new Uri("http://127.0.0.1:19434/health"), DefaultEndpoints.LauncherApi.HttpUri("/health"));
        DefaultEndpoints.LauncherApi.EnsureSafeLocalBinding();
        // Binding on all interfaces throws InvalidOperationException, and port 0 throws
        // ArgumentOutOfRangeException even on loopback.
        Assert.Throws<InvalidOperationException>(() => new ServiceEndpoint("Open", IPAddress.Any, 80).EnsureSafeLocalBinding());
        Assert.Throws<ArgumentOutOfRangeException>(() => new ServiceEndpoint("Zero", IPAddress.Loopback, 0).EnsureSafeLocalBinding());
    }

    [Fact]
    public void JobProgress_percentage_is_clamped_and_unknown_without_a_total()
    {
        JobProgress Job(long done, long? total) => new(Guid.NewGuid(), "download", JobState.Running, done, total, 0, null, null, DateTimeOffset.UtcNow);

        // Percentage is done over total, capped at 100 (150 of 100 gives 100), and null when the
        // total is unknown.
        Assert.Equal(25, Job(25, 100).Percentage);
        Assert.Equal(100, Job(150, 100).Percentage);
        Assert.Null(Job(25, null).Percentage);
    }
}
