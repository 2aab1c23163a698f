/*
 * Contracts for a one-off hardware profile and for repeated telemetry capture, both of which are
 * given a storage path.
 */
namespace AILauncher.Core.Hardware;

public interface IHardwareDetectionService
{
    Task<HardwareProfile> DetectAsync(string storagePath, CancellationToken cancellationToken);
}

public interface IHardwareMonitoringService
{
    Task<HardwareTelemetry> CaptureAsync(string storagePath, CancellationToken cancellationToken);
}
