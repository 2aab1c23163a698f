using System.Globalization;
using AILauncher.Core.Hardware;
using AILauncher.Core.Processes;
using AILauncher.Infrastructure.Processes;

namespace AILauncher.Infrastructure.Hardware;

/// <summary>Reads NVIDIA GPU telemetry from nvidia-smi; no GPUs when it is not installed or fails.</summary>
public sealed class NvidiaSmiClient(string executable)
{
    private const string Fields = "name,utilization.gpu,memory.used,memory.total,temperature.gpu,power.draw,fan.speed,clocks.gr";
    private readonly CommandRunner _commands = new();

    public async Task<IReadOnlyList<GpuTelemetry>> QueryAsync(CancellationToken cancellationToken)
    {
        CommandResult result;
        try
        {
            // The output has no header and no units, with one CSV line per GPU and fields in the
            // order of Fields.
            result = await _commands.RunAsync(
                new ProcessSpec(executable, [$"--query-gpu={Fields}", "--format=csv,noheader,nounits"], Environment.CurrentDirectory),
                cancellationToken);
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException from the runner gives no GPUs, the same as a failed
            // run.
            return [];
        }
        if (!result.Succeeded)
            return [];
        return result.StandardOutput
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split(',', StringSplitOptions.TrimEntries))
            .Where(values => values.Length == 8)
            .Select(values => new GpuTelemetry(
                values[0],
                Number(values[1]) ?? 0,
                (Number(values[2]) ?? 0) / 1024,
                (Number(values[3]) ?? 0) / 1024,
                Number(values[4]),
                Number(values[5]),
                Number(values[6]),
                Number(values[7])))
            .ToArray();
    }

    /// <summary>A reading, or null where nvidia-smi reports it as not available ([N/A]).</summary>
    private static double? Number(string value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;
}
