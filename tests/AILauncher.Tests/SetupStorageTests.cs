/*
 * Checks that setup creates the models, downloads and outputs folders under the storage root. It
 * also checks that configuration values written through one SQLite-backed configuration service
 * are read back by a new instance opened on the same database file.
 */
using AILauncher.Infrastructure.Database;
using AILauncher.Infrastructure.Storage;

namespace AILauncher.Tests;

public sealed class SetupStorageTests
{
    [Fact]
    public async Task Setup_prepares_the_storage_root_and_its_keys_survive_a_new_instance()
    {
        using var folder = new TempFolder();
        var root = folder.Combine("AI");
        var database = folder.Combine("launcher.db");

        await new StorageManager().InitializeAsync(root, CancellationToken.None);
        var configuration = new SqliteConfigurationService(database);
        await configuration.SetAsync("storage.root", root);
        await configuration.SetAsync("language", "en");
        // Writing the same key twice must leave only the later value, so the reopened instance is
        // expected to return "uk".
        await configuration.SetAsync("language", "uk");
        await configuration.SetAsync("setup.complete", "true");

        Assert.All(["models", "downloads", "outputs"], name => Assert.True(Directory.Exists(Path.Combine(root, name))));
        var reopened = new SqliteConfigurationService(database);
        Assert.Equal(root, await reopened.GetAsync("storage.root"));
        Assert.Equal("uk", await reopened.GetAsync("language"));
        Assert.Equal("true", await reopened.GetAsync("setup.complete"));
        // A key that was never written is expected to read as null.
        Assert.Null(await reopened.GetAsync("startup.text.modelId"));
    }
}
