/*
 * Gives each test a private folder under the system temp directory, with paths relative to it and
 * file writing with an optional timestamp. DefaultSettings returns a fresh CopySettings on each
 * call, so a test can change its copy without affecting others.
 */
using cynotia.FileCopy.Models;

namespace cynotia.FileCopy.Tests;

/// <summary>A temporary folder for one test, deleted afterwards, with settings as the program fills them.</summary>
public sealed class TestFolder : IDisposable
{
    /// <summary>
    /// The GUID in N format gives each instance its own root, so concurrent tests never share one.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "filecopy-tests-" + Guid.NewGuid().ToString("N"));

    public TestFolder() => Directory.CreateDirectory(Root);

    public string PathOf(string relative) => Path.Combine(Root, relative);

    public string Write(string relative, string content, DateTime? lastWrite = null)
    {
        var path = PathOf(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        // This is set after writing, because writing the content updates the last-write time.
        if (lastWrite != null) File.SetLastWriteTime(path, lastWrite.Value);
        return path;
    }

    public void Dispose()
    {
        // Errors are swallowed so that a leftover or locked file cannot fail a finished test.
        try { Directory.Delete(Root, true); } catch { }
    }

    /// <summary>CopySettings as MainViewModel.CreateCopySettings fills them from its defaults (log file off).</summary>
    public static CopySettings DefaultSettings() => new()
    {
        IncludeSubfolders = true,
        CopyAttributes = true,
        OverwriteExisting = false,
        OnlyNewerFiles = true,
        CopyEmptyFolders = true,
        RobustMode = true,
        RecoveryIntensity = 2,
        RetryCount = 3,
        SyncOnlyNewer = true,
        SyncCompareSize = true,
        SyncAfterDate = DateTime.Today.AddDays(-7),
        MaxBandwidthMBps = 50,
        ExcludePatterns = new() { "*.tmp", "*.bak", "~$*", "Thumbs.db", "desktop.ini", ".DS_Store" },
        ExcludeFolders = new() { ".git", ".svn", "node_modules", "bin", "obj", "$RECYCLE.BIN" },
        IncludePatterns = new() { "*.docx", "*.xlsx", "*.pdf", "*.jpg", "*.png" },
        ParallelFileCount = 1,
        DeltaSyncBlockSizeKB = 64
    };
}
