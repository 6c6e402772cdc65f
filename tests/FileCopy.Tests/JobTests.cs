/*
 * Runs RobustFileCopier's copy, sync and preview calls against small trees built in a TestFolder.
 * It then checks both the files on disk and the returned statistics. Each test builds its own
 * folder and its own settings from TestFolder.DefaultSettings, so the tests share no state. Mirror
 * mode is the sync call with SyncDeleteOrphans switched on.
 */
using cynotia.FileCopy.Services;

namespace cynotia.FileCopy.Tests;

/// <summary>The three job modes and the preview, through RobustFileCopier as RunJobAsync uses it.</summary>
public class JobTests
{
    [Fact]
    public async Task Copy_CopiesTreeWithoutExcludedItems()
    {
        using var dir = new TestFolder();
        dir.Write("src/a.txt", "alpha");
        dir.Write("src/sub/b.txt", "bravo!");
        // The lower-case *.tmp pattern must still exclude this upper-case extension. The .txt
        // files must be copied even though IncludePatterns lists only other extensions.
        dir.Write("src/skip.TMP", "temp");
        dir.Write("src/node_modules/c.txt", "charlie");

        var copier = new RobustFileCopier(TestFolder.DefaultSettings());
        var stats = await copier.CopyAsync(dir.PathOf("src"), dir.PathOf("dst"));

        Assert.Equal("alpha", File.ReadAllText(dir.PathOf("dst/a.txt")));
        Assert.Equal("bravo!", File.ReadAllText(dir.PathOf("dst/sub/b.txt")));
        Assert.False(File.Exists(dir.PathOf("dst/skip.TMP")));
        Assert.False(Directory.Exists(dir.PathOf("dst/node_modules")));
        // The byte count comes from the two copied files: 5 for "alpha" plus 6 for "bravo!" gives
        // 11. The excluded files count nowhere.
        Assert.Equal(2, stats.TotalFiles);
        Assert.Equal(11, stats.TotalBytes);
        Assert.Equal(2, stats.CopiedFiles);
        Assert.Equal(11, stats.CopiedBytes);
        Assert.Equal(100, stats.ProgressPercent);
    }

    [Fact]
    public async Task Sync_CopiesOnlyNewNewerOrResizedFiles()
    {
        using var dir = new TestFolder();
        var old = DateTime.Now.AddDays(-2);
        var recent = DateTime.Now.AddDays(-1);
        dir.Write("src/new.txt", "new");
        dir.Write("src/newer.txt", "fresh", recent);
        dir.Write("dst/newer.txt", "stale", old);
        // resized.txt and same.txt share a timestamp on both sides, so only their sizes tell them
        // apart. 11 versus 5 bytes forces a copy, while 4 versus 4 does not, which is why
        // dst/same.txt keeps "XXXX".
        dir.Write("src/resized.txt", "longer text", old);
        dir.Write("dst/resized.txt", "short", old);
        dir.Write("src/same.txt", "abcd", old);
        dir.Write("dst/same.txt", "XXXX", old);

        var copier = new RobustFileCopier(TestFolder.DefaultSettings());
        var stats = await copier.SyncAsync(dir.PathOf("src"), dir.PathOf("dst"));

        Assert.Equal("new", File.ReadAllText(dir.PathOf("dst/new.txt")));
        Assert.Equal("fresh", File.ReadAllText(dir.PathOf("dst/newer.txt")));
        Assert.Equal("longer text", File.ReadAllText(dir.PathOf("dst/resized.txt")));
        Assert.Equal("XXXX", File.ReadAllText(dir.PathOf("dst/same.txt")));
        // TotalFiles is 3, not the 4 source files, so the unchanged file is left out of the totals
        // as well as out of the copy.
        Assert.Equal(3, stats.TotalFiles);
        Assert.Equal(3, stats.CopiedFiles);
    }

    [Fact]
    public async Task Mirror_DeletesOrphansAndEmptiedFolders()
    {
        using var dir = new TestFolder();
        dir.Write("src/keep.txt", "keep");
        dir.Write("dst/old/orphan.txt", "orphan");
        var settings = TestFolder.DefaultSettings();
        settings.SyncDeleteOrphans = true;

        await new RobustFileCopier(settings).SyncAsync(dir.PathOf("src"), dir.PathOf("dst"));

        Assert.True(File.Exists(dir.PathOf("dst/keep.txt")));
        Assert.False(File.Exists(dir.PathOf("dst/old/orphan.txt")));
        // The folder "old" held only the orphan, so it must be removed once the orphan is deleted.
        Assert.False(Directory.Exists(dir.PathOf("dst/old")));
    }

    [Fact]
    public async Task Preview_CountsWithoutWriting()
    {
        using var dir = new TestFolder();
        dir.Write("src/a.txt", "alpha");
        dir.Write("src/sub/b.txt", "bravo!");

        var copier = new RobustFileCopier(TestFolder.DefaultSettings());
        var stats = await copier.PreviewAsync(dir.PathOf("src"), dir.PathOf("dst"));

        // Preview must not even create the destination root, and every counted file is reported as
        // skipped.
        Assert.False(Directory.Exists(dir.PathOf("dst")));
        Assert.Equal(2, stats.TotalFiles);
        Assert.Equal(11, stats.TotalBytes);
        Assert.Equal(2, stats.SkippedFiles);
        Assert.Equal(0, stats.CopiedFiles);
    }
}
