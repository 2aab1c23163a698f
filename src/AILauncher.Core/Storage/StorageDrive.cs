/*
 * Immutable record describing one drive: root path, name, type, total and free bytes, and a
 * recommendation flag.
 */
namespace AILauncher.Core.Storage;

public sealed record StorageDrive(
    string RootPath,
    string Name,
    string DriveType,
    long TotalBytes,
    long FreeBytes,
    bool Recommended);
