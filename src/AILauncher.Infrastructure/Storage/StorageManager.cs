namespace AILauncher.Infrastructure.Storage;

public sealed class StorageManager
{
    private static readonly string[] Folders = ["models", "downloads", "outputs"];

    /// <summary>Creates the storage root and the folders that models, downloads and outputs go to.</summary>
    public Task InitializeAsync(string storageRoot, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(storageRoot);
        foreach (var folder in Folders)
            Directory.CreateDirectory(Path.Combine(storageRoot, folder));
        return Task.CompletedTask;
    }
}
