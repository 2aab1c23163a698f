/*
 * A snapshot of one GPU's load and VRAM use; readings that may be unavailable are nullable.
 */
namespace AILauncher.Core.Hardware;

public sealed record GpuTelemetry(
    string Name,
    double UtilizationPercent,
    double UsedVramGB,
    double TotalVramGB,
    double? TemperatureCelsius,
    double? PowerWatts,
    double? FanPercent,
    double? GraphicsClockMHz);
