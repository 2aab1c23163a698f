namespace AILauncher.Core.Models;

/// <summary>
/// Hardware and OS requirements for a model preset.
/// </summary>
public sealed record ModelRequirements(
    double VramGB,
    double RamGB,
    double DiskGB,
    string? OperatingSystem = null,
    string? GpuVendor = null,
    string? DriverVersion = null);

/// <summary>
/// License metadata for a model preset, specifying terms and whether
/// user acceptance is required.
/// </summary>
public sealed record ModelLicense(
    string Name,
    string? Url,
    bool RequiresAcceptance);
