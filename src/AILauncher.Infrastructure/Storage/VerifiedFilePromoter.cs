using System.Security.Cryptography;
using AILauncher.Core.Storage;

namespace AILauncher.Infrastructure.Storage;

/// <summary>Moves a downloaded file into the storage root only once its size and SHA-256 match.</summary>
public sealed class VerifiedFilePromoter : IVerifiedFilePromoter
{
    public async Task<VerifiedArtifactState> InspectAsync(
        string destinationRoot,
        string relativeDestination,
        long expectedSize,
        string expectedSha256,
        CancellationToken cancellationToken)
    {
        var destination = Path.Combine(destinationRoot, relativeDestination);
        if (!File.Exists(destination))
            return VerifiedArtifactState.Missing;
        return await MatchesAsync(destination, expectedSize, expectedSha256, cancellationToken)
            ? VerifiedArtifactState.Verified
            : VerifiedArtifactState.Invalid;
    }

    public async Task PromoteAsync(
        string temporaryFile,
        string destinationRoot,
        string relativeDestination,
        long expectedSize,
        string expectedSha256,
        CancellationToken cancellationToken)
    {
        if (!await MatchesAsync(temporaryFile, expectedSize, expectedSha256, cancellationToken))
        {
            File.Delete(temporaryFile);
            throw new InvalidDataException($"Downloaded file '{relativeDestination}' does not match its expected size and SHA-256.");
        }
        var destination = Path.Combine(destinationRoot, relativeDestination);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        File.Move(temporaryFile, destination, overwrite: true);
    }

    private static async Task<bool> MatchesAsync(string path, long expectedSize, string expectedSha256, CancellationToken cancellationToken)
    {
        if (new FileInfo(path).Length != expectedSize)
            return false;
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return string.Equals(Convert.ToHexString(hash), expectedSha256, StringComparison.OrdinalIgnoreCase);
    }
}
