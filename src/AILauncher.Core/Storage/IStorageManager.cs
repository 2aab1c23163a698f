/*
 * Contracts for choosing drives, finding existing installations and initializing a storage root,
 * and for verified artifacts. InspectAsync checks a file at a path relative to a root against an
 * expected size and SHA-256 hash, and PromoteAsync places a temporary file there under the same
 * expectations.
 */
namespace AILauncher.Core.Storage;

public interface IStorageManager
{
    IReadOnlyList<StorageDrive> GetAvailableDrives(long requiredBytes);
    IReadOnlyList<string> FindExistingInstallations();
    Task InitializeAsync(string storageRoot, CancellationToken cancellationToken);
}

public interface IVerifiedFilePromoter
{
    Task<VerifiedArtifactState> InspectAsync(
        string destinationRoot,
        string relativeDestination,
        long expectedSize,
        string expectedSha256,
        CancellationToken cancellationToken);

    Task PromoteAsync(
        string temporaryFile,
        string destinationRoot,
        string relativeDestination,
        long expectedSize,
        string expectedSha256,
        CancellationToken cancellationToken);
}

/// <summary>
/// The result of InspectAsync: no artifact, a matching one, or one that does not match.
/// </summary>
public enum VerifiedArtifactState
{
    Missing,
    Verified,
    Invalid
}
