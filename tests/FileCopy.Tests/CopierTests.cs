using cynotia.FileCopy.Models;
using cynotia.FileCopy.Services;

namespace cynotia.FileCopy.Tests;

/// <summary>The copier's options: recovery, verification, delta sync, parallel copies, cancel and its log file.</summary>
public class CopierTests
{
    private static byte[] RandomBytes(int length)
    {
        var data = new byte[length];
        new Random(length).NextBytes(data);
        return data;
    }

    [Fact]
    public async Task RobustMode_CopiesInRecoveryBlocks()
    {
        using var dir = new TestFolder();
        var data = RandomBytes(10_000);
        Directory.CreateDirectory(dir.PathOf("src"));
        File.WriteAllBytes(dir.PathOf("src/data.bin"), data);
        var settings = TestFolder.DefaultSettings();
        settings.RecoveryIntensity = 3;

        var stats = await new RobustFileCopier(settings).CopyAsync(dir.PathOf("src"), dir.PathOf("dst"));

        Assert.Equal(512, settings.CalculatedBlockSize);
        Assert.Equal(data, File.ReadAllBytes(dir.PathOf("dst/data.bin")));
        Assert.Equal(10_000, stats.CopiedBytes);
        Assert.Equal(0, stats.DamagedFiles);
    }

    [Fact]
    public async Task VerifyWithHash_MarksFileVerified()
    {
        using var dir = new TestFolder();
        dir.Write("src/a.txt", "alpha");
        var settings = TestFolder.DefaultSettings();
        settings.VerifyWithHash = true;
        settings.HashAlgorithm = "MD5";
        var copier = new RobustFileCopier(settings);

        await copier.CopyAsync(dir.PathOf("src"), dir.PathOf("dst"));

        var result = Assert.Single(copier.FileResults);
        Assert.Equal(FileResultStatus.Verified, result.Status);
        Assert.Equal(32, result.SourceHash!.Length);
        Assert.True(result.HashMatch);
    }

    [Fact]
    public async Task DeltaSync_WritesOnlyChangedBlocksAndTruncates()
    {
        using var dir = new TestFolder();
        var source = RandomBytes(3000);
        var dest = new byte[4000];
        source.CopyTo(dest, 0);
        dest[1500] ^= 0xFF;
        Directory.CreateDirectory(dir.PathOf("src"));
        Directory.CreateDirectory(dir.PathOf("dst"));
        File.WriteAllBytes(dir.PathOf("src/data.bin"), source);
        File.WriteAllBytes(dir.PathOf("dst/data.bin"), dest);
        // As CreateCopySettings sets them for recovery level 0 with overwriting on.
        var settings = TestFolder.DefaultSettings();
        settings.RobustMode = false;
        settings.RecoveryIntensity = 0;
        settings.OverwriteExisting = true;
        settings.OnlyNewerFiles = false;
        settings.UseDeltaSync = true;
        settings.DeltaSyncBlockSizeKB = 1;
        settings.VerboseLogging = true;
        var copier = new RobustFileCopier(settings);
        var log = new List<string>();
        copier.LogMessage += (_, e) => log.Add(e.Message);

        await copier.CopyAsync(dir.PathOf("src"), dir.PathOf("dst"));

        Assert.Equal(source, File.ReadAllBytes(dir.PathOf("dst/data.bin")));
        Assert.Equal(1024, Assert.Single(copier.FileResults).BytesCopied);
        Assert.Contains("Delta-Sync: data.bin - 1 Blöcke kopiert, 2 übersprungen", log);
    }

    [Fact]
    public async Task ParallelFileCount_CopiesAllFilesOfAFolder()
    {
        using var dir = new TestFolder();
        for (var i = 0; i < 8; i++) dir.Write($"src/f{i}.txt", new string('x', i + 1));
        dir.Write("src/skip.tmp", "temp");
        var settings = TestFolder.DefaultSettings();
        settings.ParallelFileCount = 4;

        var stats = await new RobustFileCopier(settings).CopyAsync(dir.PathOf("src"), dir.PathOf("dst"));

        for (var i = 0; i < 8; i++) Assert.Equal(i + 1, new FileInfo(dir.PathOf($"dst/f{i}.txt")).Length);
        Assert.False(File.Exists(dir.PathOf("dst/skip.tmp")));
        Assert.Equal(8, stats.CopiedFiles);
        Assert.Equal(36, stats.CopiedBytes);
    }

    [Fact]
    public async Task ParallelFileCopier_CopiesTreeAndReportsProgress()
    {
        using var dir = new TestFolder();
        dir.Write("src/a.txt", "alpha");
        dir.Write("src/sub/b.txt", "bravo!");
        dir.Write("src/skip.bak", "old");
        dir.Write("src/obj/c.txt", "charlie");
        var copier = new ParallelFileCopier(TestFolder.DefaultSettings(), 4);
        CopyStatistics? completed = null;
        var progress = new List<double>();
        copier.Completed += s => completed = s;
        copier.ProgressChanged += (percent, _, _, _) => { lock (progress) progress.Add(percent); };

        await copier.CopyAsync(dir.PathOf("src"), dir.PathOf("dst"));

        Assert.Equal("bravo!", File.ReadAllText(dir.PathOf("dst/sub/b.txt")));
        Assert.False(File.Exists(dir.PathOf("dst/skip.bak")));
        Assert.False(Directory.Exists(dir.PathOf("dst/obj")));
        Assert.NotNull(completed);
        Assert.Equal(2, completed.TotalFiles);
        Assert.Equal(2, completed.CopiedFiles);
        Assert.Equal(11, completed.CopiedBytes);
        Assert.Equal(100, progress.Max());
    }

    [Fact]
    public async Task ParallelFileCopier_VerifiesEachCopyWithHash()
    {
        using var dir = new TestFolder();
        dir.Write("src/a.txt", "alpha");
        dir.Write("src/sub/b.txt", "bravo!");
        var settings = TestFolder.DefaultSettings();
        settings.VerifyWithHash = true;
        var copier = new ParallelFileCopier(settings, 2);
        CopyStatistics? completed = null;
        copier.Completed += s => completed = s;

        await copier.CopyAsync(dir.PathOf("src"), dir.PathOf("dst"));

        Assert.NotNull(completed);
        Assert.Equal(0, completed.FailedFiles);
        Assert.Equal(2, completed.CopiedFiles);
    }

    [Fact]
    public async Task ParallelFileCopier_CancelReportsNoFailedFile()
    {
        using var dir = new TestFolder();
        Directory.CreateDirectory(dir.PathOf("src"));
        File.WriteAllBytes(dir.PathOf("src/big.bin"), RandomBytes(3 * 1024 * 1024));
        var copier = new ParallelFileCopier(TestFolder.DefaultSettings(), 2);
        var failed = new List<string>();
        copier.ProgressChanged += (_, _, _, _) => copier.Cancel();
        copier.FileFailed += (path, _) => failed.Add(path);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => copier.CopyAsync(dir.PathOf("src"), dir.PathOf("dst")));

        Assert.Empty(failed);
    }

    [Fact]
    public async Task Cancel_EndsRunningCopy()
    {
        using var dir = new TestFolder();
        for (var i = 0; i < 5; i++) dir.Write($"src/f{i}.txt", "data");
        var copier = new RobustFileCopier(TestFolder.DefaultSettings());
        copier.FileCopied += (_, _) => copier.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => copier.CopyAsync(dir.PathOf("src"), dir.PathOf("dst")));

        Assert.Single(Directory.GetFiles(dir.PathOf("dst")));
        Assert.False(copier.IsRunning);
    }

    [Fact]
    public async Task AutoSaveLog_WritesEachFileResultIntoDestination()
    {
        using var dir = new TestFolder();
        dir.Write("src/a.txt", "alpha");
        dir.Write("src/b.txt", "bravo");
        dir.Write("dst/b.txt", "exists");
        var settings = TestFolder.DefaultSettings();
        settings.AutoSaveLog = true;

        await new RobustFileCopier(settings).CopyAsync(dir.PathOf("src"), dir.PathOf("dst"));

        var logFile = Assert.Single(Directory.GetFiles(dir.PathOf("dst"), "cynotia-FileCopy-Log-*.txt"));
        var lines = File.ReadAllLines(logFile);
        Assert.Contains("[OK] " + dir.PathOf("src/a.txt"), lines);
        Assert.Contains("[Übersprungen] " + dir.PathOf("src/b.txt"), lines);
    }
}
