/*
 * Tests the crash log writer, the localisation resource check and the nvidia-smi client, each
 * against files the test writes into a temporary folder.
 */
using AILauncher.Core.Hardware;
using AILauncher.Infrastructure.Diagnostics;
using AILauncher.Infrastructure.Hardware;

namespace AILauncher.Tests;

public sealed class DiagnosticsTests
{
    [Fact]
    public void CrashLogWriter_appends_each_error_with_its_source()
    {
        using var folder = new TempFolder();
        var log = new CrashLogWriter(folder.Combine("logs"));

        log.Write("SetupWindow", new InvalidOperationException("Choose a full folder path."));
        log.Write("MainWindow", new IOException("Disk is full."));

        // Both writes land in one crash.log under the given logs folder, each prefixed by its
        // bracketed source and the exception's full type name.
        var text = File.ReadAllText(folder.Combine("logs", "crash.log"));
        Assert.Contains("[SetupWindow] System.InvalidOperationException: Choose a full folder path.", text);
        Assert.Contains("[MainWindow] System.IO.IOException: Disk is full.", text);
    }

    private static void WriteResources(TempFolder folder, string language, params (string Name, string Value)[] entries)
    {
        Directory.CreateDirectory(folder.Combine("Strings", language));
        File.WriteAllText(folder.Combine("Strings", language, "Resources.resw"),
            "<root>" + string.Concat(entries.Select(entry => $"<data name=\"{entry.Name}\"><value>{entry.Value}</value></data>")) + "</root>");
    }

    [Fact]
    public void LocalizationSmokeCheck_passes_complete_languages_and_names_a_missing_key()
    {
        using var folder = new TempFolder();
        WriteResources(folder, "en-US", ("CloseButton", "Close"), ("ChatRoleUser", "You"));
        WriteResources(folder, "uk-UA", ("CloseButton", "Закрити"), ("ChatRoleUser", "Ви"));
        LocalizationSmokeCheck.Run(folder.Path);

        // A whitespace-only value counts as missing, and the error names both the language and the
        // key.
        WriteResources(folder, "uk-UA", ("CloseButton", "Закрити"), ("ChatRoleUser", " "));
        var error = Assert.Throws<InvalidOperationException>(() => LocalizationSmokeCheck.Run(folder.Path));
        Assert.Contains("uk-UA lacks ChatRoleUser", error.Message);
        // The app's own Strings folder must pass the same check.
        LocalizationSmokeCheck.Run(Repository.App);
    }

    [Fact]
    public async Task NvidiaSmiClient_reads_each_gpu_and_reports_none_when_nvidia_smi_is_absent()
    {
        using var folder = new TempFolder();
        var smi = folder.Combine("nvidia-smi");
        // A shell script named nvidia-smi prints one CSV line; setting the Unix file mode means
        // this test needs a Unix-like system.
        File.WriteAllText(smi, "#!/bin/sh\necho 'NVIDIA GeForce RTX 4090, 37, 2048, 24576, 61, [N/A], 30, 2520'\n");
        File.SetUnixFileMode(smi, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var gpu = Assert.Single(await new NvidiaSmiClient(smi).QueryAsync(CancellationToken.None));

        // Memory columns in MiB come back in GiB (2048 becomes 2, 24576 becomes 24), and the [N/A]
        // column becomes null.
        Assert.Equal(new GpuTelemetry("NVIDIA GeForce RTX 4090", 37, 2, 24, 61, null, 30, 2520), gpu);
        // A missing executable yields an empty list instead of an exception.
        Assert.Empty(await new NvidiaSmiClient(folder.Combine("no-such-nvidia-smi")).QueryAsync(CancellationToken.None));
    }
}
