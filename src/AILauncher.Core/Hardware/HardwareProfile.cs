/*
 * Immutable records describing a machine's fixed hardware inventory, with each GPU as a nested
 * GpuProfile, plus a timestamped telemetry snapshot of CPU, RAM, storage and GPU load.
 */
namespace AILauncher.Core.Hardware;

public sealed record HardwareProfile(
    string OperatingSystem,
    string CpuModel,
    int PhysicalCores,
    int LogicalCores,
    double TotalRamGB,
    double AvailableRamGB,
    IReadOnlyList<GpuProfile> Gpus,
    double AvailableStorageGB);

/// <summary>
/// DriverVersion may be omitted and then stays null.
/// </summary>
public sealed record GpuProfile(
    string Vendor,
    string Name,
    double TotalVramGB,
    double AvailableVramGB,
    string? DriverVersion = null);

public sealed record HardwareTelemetry(
    DateTimeOffset CapturedAt,
    double CpuUtilizationPercent,
    double UsedRamGB,
    double TotalRamGB,
    double AvailableStorageGB,
    IReadOnlyList<GpuTelemetry> Gpus);
