/*
 * Checks that JobStorage round-trips settings and jobs through JSON files, and that the export
 * format, a list of JobData, rebuilds an equal CopyJob. The storage test points XDG_CONFIG_HOME at
 * a TestFolder so the stored files land there. It restores the previous value in finally because
 * the variable is process-wide.
 */
using System.Text.Json;
using cynotia.FileCopy.Models;
using cynotia.FileCopy.Services;

namespace cynotia.FileCopy.Tests;

/// <summary>Saved settings and jobs, and the job export and import.</summary>
public class StorageTests
{
    [Fact]
    public void JobStorage_SavesAndLoadsSettingsAndJobs()
    {
        using var dir = new TestFolder();
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir.Root);
        try
        {
            // Before anything is saved, loads return defaults: RecoveryLevel 50 and no jobs.
            Assert.Equal(50, JobStorage.LoadSettings().RecoveryLevel);
            Assert.Empty(JobStorage.LoadJobs());

            var settings = new AppSettings { RecoveryLevel = 80, ExcludePatterns = new() { "*.log" } };
            settings.FavoritePaths.Add(new FavoritePath { Name = "Fotos", Path = "/data/Fotos", IsSource = true });
            JobStorage.SaveSettings(settings);
            var running = new CopyJob { Name = "Backup", Mode = JobMode.Mirror, Status = JobStatus.Running, Progress = 40 };
            JobStorage.SaveJobs(new[] { running });

            var loaded = JobStorage.LoadSettings();
            Assert.Equal(80, loaded.RecoveryLevel);
            Assert.Equal(new[] { "*.log" }, loaded.ExcludePatterns);
            Assert.Equal("/data/Fotos", Assert.Single(loaded.FavoritePaths).Path);
            var job = Assert.Single(JobStorage.LoadJobs());
            Assert.Equal(running.Id, job.Id);
            Assert.Equal(JobMode.Mirror, job.Mode);
            // A job saved while Running at 40% comes back Pending at 0, so an interrupted run is
            // not restored as running.
            Assert.Equal(JobStatus.Pending, job.Status);
            Assert.Equal(0, job.Progress);

            // Corrupting every saved .json file must make both loads fall back to defaults rather
            // than throw. This also proves the files were written under the redirected folder.
            foreach (var file in Directory.GetFiles(dir.Root, "*.json", SearchOption.AllDirectories))
                File.WriteAllText(file, "{ not json");
            Assert.Equal(50, JobStorage.LoadSettings().RecoveryLevel);
            Assert.Empty(JobStorage.LoadJobs());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
        }
    }

    [Fact]
    public void ExportedJobs_ImportWithSameConfiguration()
    {
        var job = new CopyJob
        {
            Name = "Nachts",
            SourcePath = "/data/a",
            DestinationPath = "/backup/a",
            Mode = JobMode.Sync,
            IsScheduled = true,
            ScheduledTime = new DateTime(2026, 3, 5, 14, 30, 0),
            RepeatMode = ScheduleRepeat.Weekly,
            LastRun = new DateTime(2026, 3, 1, 22, 15, 0),
            PostJobAction = PostJobAction.RunProgram,
            PostJobProgram = "/bin/true",
            PostJobOnlyOnSuccess = false
        };

        // As ExportJobs writes and ImportJobs reads them.
        var json = JsonSerializer.Serialize(new[] { job }.Select(j => JobData.FromCopyJob(j)).ToList(), new JsonSerializerOptions { WriteIndented = true });
        // Deserialize must yield exactly one entry, which ToCopyJob turns back into a CopyJob.
        var imported = Assert.Single(JsonSerializer.Deserialize<List<JobData>>(json)!).ToCopyJob();

        Assert.Equal(job.Id, imported.Id);
        Assert.Equal("/backup/a", imported.DestinationPath);
        // ScheduleText and LastRunText are compared as formatted text. The schedule, the weekly
        // repeat and the last-run time must therefore survive the JSON trip, with LastRunText in
        // day.month.year hour:minute form.
        Assert.Equal(job.ScheduleText, imported.ScheduleText);
        Assert.Equal("01.03.2026 22:15", imported.LastRunText);
        Assert.Equal(PostJobAction.RunProgram, imported.PostJobAction);
        Assert.Equal("/bin/true", imported.PostJobProgram);
        Assert.False(imported.PostJobOnlyOnSuccess);
    }
}
