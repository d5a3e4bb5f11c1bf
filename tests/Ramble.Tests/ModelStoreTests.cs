/*
 * Tests ModelStore against a local ModelServer. One test downloads every file into a ready
 * revision with progress reports; the other leaves one file missing, which must throw and leave no
 * ready revision. The constructor clears the models folder first.
 */
using Xunit;

namespace Ramble.Tests;

public class ModelStoreTests
{
    public ModelStoreTests() => TestHome.Reset();

    [Fact]
    public async Task EnsureDownloadsAllFilesIntoAReadyRevisionWithProgress()
    {
        using var server = ModelServer.WithAllFiles();
        var window = new SetupWindow();
        var store = new ModelStore(window);
        Assert.Null(await store.TryGetReadyAsync());

        var dir = await store.EnsureAsync();

        foreach (var (name, body) in server.Files)
            Assert.Equal(body, File.ReadAllBytes(Path.Combine(dir, name)));
        var size = server.Files["model.bin"].Length;
        Assert.Contains($"begin {size}", window.Calls);
        // BeginDownload must come before the final progress report, which carries the full byte
        // count.
        Assert.True(window.Calls.IndexOf($"begin {size}") < window.Calls.IndexOf($"progress {size}/{size}"));
        // A store with no window finds the same folder from disk alone.
        Assert.Equal(dir, await new ModelStore().TryGetReadyAsync());
        Assert.True(new ModelStore().HasAnyReadyRevision());
    }

    [Fact]
    public async Task AMissingFileThrowsAndLeavesNothingReady()
    {
        using var server = ModelServer.WithAllFiles();
        server.Files.Remove("vocabulary.json");
        var store = new ModelStore();

        // vocabulary.json is the last file fetched, so the other files arrive but the ready marker
        // is never written.
        await Assert.ThrowsAsync<HttpRequestException>(store.EnsureAsync);

        Assert.Null(await store.TryGetReadyAsync());
        Assert.False(store.HasAnyReadyRevision());
    }
}
