using System.Collections.Generic;

namespace AILauncher.Core.Models;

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
    ModelLicense? License = null
);

public sealed record ModelFile(
    string Path,
    double MinGB = 0.0,
    long? Size = null,
    string? Sha256 = null,
    string? Url = null
);

public sealed record ModelRequirements(
    double VramGB,
    double RamGB,
    double DiskGB,
    string? OperatingSystem = null,
    string? GpuVendor = null,
    string? DriverVersion = null
);

public sealed record ModelLicense(
    string Name,
    string Url,
    bool RequiresAcceptance
);
