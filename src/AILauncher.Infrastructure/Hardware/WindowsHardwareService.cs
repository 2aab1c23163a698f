using System.Management;
using System.Runtime.Versioning;
using AILauncher.Core.Hardware;

namespace AILauncher.Infrastructure.Hardware;

/// <summary>CPU load and memory from WMI, free space from the storage drive, GPUs from nvidia-smi.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsHardwareService(NvidiaSmiClient nvidia) : IHardwareMonitoringService
{
    /// <summary>
    /// WMI reports memory in KB. Dividing by 1024 × 1024 gives GB, e.g. 33554432 KB is 32 GB.
    /// </summary>
    private const double KilobytesPerGB = 1024 * 1024;

    public async Task<HardwareTelemetry> CaptureAsync(string storagePath, CancellationToken cancellationToken = default)
    {
        // The WMI queries block, so they run on the thread pool. The token only stops the work if
        // it has not started yet.
        var (cpu, totalKb, freeKb) = await Task.Run(() =>
        {
            using var processors = new ManagementObjectSearcher("SELECT LoadPercentage FROM Win32_Processor");
            using var processorResults = processors.Get();
            var loads = processorResults.Cast<ManagementObject>()
                .Select(processor =>
                {
                    using (processor)
                    {
                        // A processor that reports no load counts as 0.
                        return Convert.ToDouble(processor["LoadPercentage"] ?? 0);
                    }
                })
                .ToArray();
            using var system = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
            using var systemResults = system.Get();
            using var os = systemResults.Cast<ManagementObject>().First();
            // Load is averaged over every Win32_Processor entry, and is 0 when none is reported.
            return (loads.Length == 0 ? 0 : loads.Average(),
                Convert.ToDouble(os["TotalVisibleMemorySize"]),
                Convert.ToDouble(os["FreePhysicalMemory"]));
        }, cancellationToken);
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(storagePath))!);
        var gpus = await nvidia.QueryAsync(cancellationToken);
        return new HardwareTelemetry(
            DateTimeOffset.UtcNow,
            cpu,
            (totalKb - freeKb) / KilobytesPerGB,
            totalKb / KilobytesPerGB,
            drive.AvailableFreeSpace / (KilobytesPerGB * 1024),
            gpus);
    }
}
