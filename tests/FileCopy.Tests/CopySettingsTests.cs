using cynotia.FileCopy.Models;

namespace cynotia.FileCopy.Tests;

/// <summary>The filter rules every copier applies.</summary>
public class CopySettingsTests
{
    [Fact]
    public void ShouldExclude_AppliesPatternsSizeAndIncludeFilter()
    {
        var settings = TestFolder.DefaultSettings();

        // Matching ignores case: "*.tmp" catches "report.TMP" and "Thumbs.db" catches "thumbs.db".
        Assert.True(settings.ShouldExclude("report.TMP", 10));
        Assert.True(settings.ShouldExclude("~$Brief.docx", 10));
        Assert.True(settings.ShouldExclude("thumbs.db", 10));
        Assert.False(settings.ShouldExclude("report.txt", 10));

        settings.MaxFileSize = 100;
        // MaxFileSize is an inclusive limit, so 100 bytes passes and 101 is excluded.
        Assert.False(settings.ShouldExclude("big.txt", 100));
        Assert.True(settings.ShouldExclude("big.txt", 101));

        settings.UseIncludeFilter = true;
        Assert.False(settings.ShouldExclude("Foto.JPG", 10));
        Assert.True(settings.ShouldExclude("notes.txt", 10));
        // With the include filter on but no include patterns, every file passes.
        settings.IncludePatterns.Clear();
        Assert.False(settings.ShouldExclude("notes.txt", 10));
    }

    [Fact]
    public void ShouldExcludeFolder_MatchesNamesButNeverTheRoot()
    {
        var settings = TestFolder.DefaultSettings();
        settings.ExcludeFolders.Add("*");

        Assert.True(settings.ShouldExcludeFolder("Node_Modules"));
        // Even "*" leaves the root "." alone, so a job never excludes its own source folder.
        Assert.False(settings.ShouldExcludeFolder("."));
    }
}
