/*
 * Ranks how well a model fits the detected hardware, from Recommended down to CannotRun, by
 * comparing disk, RAM and VRAM with the model's requirements. Assess runs its checks in a fixed
 * order and returns at the first tier that applies. Reasons added by earlier checks, such as a
 * disk or severe RAM shortfall, are returned alongside the final level.
 */
using AILauncher.Core.Hardware;
using AILauncher.Core.Models;

namespace AILauncher.Core.Compatibility;

public enum CompatibilityLevel
{
    Recommended,
    Good,
    CanRun,
    Limited,
    NotRecommended,
    CannotRun
}

public sealed record CompatibilityAssessment(
    CompatibilityLevel Level,
    IReadOnlyList<string> Reasons);

public static class CompatibilityEngine
{
    public static CompatibilityAssessment Assess(
        ModelDefinition model,
        HardwareProfile hardware,
        double reservedVramGB = 0)
    {
        List<string> reasons = [];
        // Only the GPU with the most available VRAM is used; VRAM across several GPUs is not added
        // together.
        var primaryGpu = hardware.Gpus
            .OrderByDescending(item => item.AvailableVramGB)
            .FirstOrDefault();
        // The reserved VRAM is subtracted and the result is clamped at zero. For example, 10 GB
        // available minus 2 reserved leaves 8, and having no GPU gives 0.
        var availableVram = Math.Max(0, (primaryGpu?.AvailableVramGB ?? 0) - reservedVramGB);

        if (hardware.AvailableStorageGB < model.DiskGB)
            reasons.Add($"Needs {model.DiskGB:0.#} GB disk; {hardware.AvailableStorageGB:0.#} GB is available.");

        if (hardware.TotalRamGB < model.RamGB * 0.6)
            reasons.Add($"Needs substantially more system memory ({model.RamGB:0.#} GB recommended).");

        if (model.VramGB > 0 && primaryGpu is null)
            reasons.Add("No supported GPU was detected.");

        // Missing disk space, or a GPU model with no GPU at all, is a hard blocker that ends the
        // check here.
        if (hardware.AvailableStorageGB < model.DiskGB || (model.VramGB > 0 && primaryGpu is null))
            return new(CompatibilityLevel.CannotRun, reasons);

        if (availableVram < model.VramGB * .5 || hardware.TotalRamGB < model.RamGB * .75)
        {
            reasons.Add("Heavy CPU offloading or reduced settings would be required.");
            return new(CompatibilityLevel.NotRecommended, reasons);
        }

        if (availableVram < model.VramGB)
        {
            reasons.Add($"Only {availableVram:0.#} GB VRAM is currently available; CPU offloading is required.");
            return new(CompatibilityLevel.Limited, reasons);
        }

        if (hardware.TotalRamGB < model.RamGB)
        {
            reasons.Add($"System RAM is below the recommended {model.RamGB:0.#} GB.");
            return new(CompatibilityLevel.CanRun, reasons);
        }

        // Example: a model needing 8 GB VRAM with 8 GB available is below 9.6 (8 × 1.2), so it
        // rates Good, while 10 GB would reach Recommended. A model with VramGB 0 passes every VRAM
        // check, even without a GPU.
        if (availableVram < model.VramGB * 1.2)
        {
            reasons.Add("Hardware meets the model requirements with limited headroom.");
            return new(CompatibilityLevel.Good, reasons);
        }

        reasons.Add("Hardware meets the requirements with resource headroom.");
        return new(CompatibilityLevel.Recommended, reasons);
    }
}
