/*
 * Contract for archiving a data directory into a backup directory and for restoring an archive
 * into a data directory.
 */
namespace AILauncher.Core.Backup;

public interface IBackupService
{
    Task<string> CreateAsync(string dataDirectory, string backupDirectory, CancellationToken cancellationToken);
    Task RestoreAsync(string archivePath, string dataDirectory, CancellationToken cancellationToken);
}
