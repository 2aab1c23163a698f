namespace AILauncher.Application.Downloads;

public sealed record DownloadRequest(
    Guid JobId,
    Uri Source,
    string TemporaryFile,
    string StorageRoot,
    string RelativeDestination,
    long ExpectedSize,
    string ExpectedSha256);
