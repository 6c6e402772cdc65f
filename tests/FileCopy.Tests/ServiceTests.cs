/*
 * Exercises the e-mail, speed diagnosis, post-job and reconnect helpers through their static entry
 * points, each test with its own local fixtures. Mail goes to an in-process netDumbster SMTP
 * server on a loopback port. The diagnosis reads small TestFolder trees. The post-job test starts
 * a shell script and waits for the file it writes.
 */
using System.Net;
using cynotia.FileCopy.Models;
using cynotia.FileCopy.Services;
using netDumbster.smtp;

namespace cynotia.FileCopy.Tests;

/// <summary>E-mail, speed diagnosis, the post-job program and network reconnects.</summary>
public class ServiceTests
{
    [Fact]
    public async Task EmailService_SendsTestAndJobMailOverSmtp()
    {
        // The random port is read back from the server configuration and passed to both sends.
        using var server = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
        var port = server.Configuration.Port;

        var test = await EmailService.SendTestAsync("127.0.0.1", port, false, "", "", "app@example.org", "admin@example.org");
        // With the false flag, the body must report the job as ended with errors, and 75 seconds
        // must appear as 00:01:15.
        var job = await EmailService.SendJobCompletedAsync("127.0.0.1", port, false, "", "", "app@example.org", "admin@example.org",
            "Backup Fotos", false, 12, 10, 2, TimeSpan.FromSeconds(75));

        Assert.True(test.Success, test.Message);
        Assert.True(job.Success, job.Message);
        Assert.Equal(2, server.ReceivedEmailCount);
        Assert.Single(server.ReceivedEmail, m => m.Headers["Subject"].Contains("Test-E-Mail"));
        var mail = Assert.Single(server.ReceivedEmail, m => m.Headers["Subject"].Contains("Backup Fotos"));
        var body = mail.MessageParts[0].BodyData;
        Assert.Contains("mit Fehlern beendet", body);
        Assert.Contains("Dateien gesamt:  12", body);
        Assert.Contains("Fehlgeschlagen:  2", body);
        Assert.Contains("00:01:15", body);
    }

    [Fact]
    public async Task EmailService_ReturnsFailureForMissingServer()
    {
        // An empty host must come back as a failure with a message, not as an exception.
        var (success, message) = await EmailService.SendTestAsync("", 25, false, "", "", "app@example.org", "admin@example.org");

        Assert.False(success);
        Assert.False(string.IsNullOrEmpty(message));
    }

    [Fact]
    public async Task SpeedDiagnostic_ReportsManySmallFiles()
    {
        using var dir = new TestFolder();
        // Twenty 5-byte files are all smaller than 64 KB, hence the 100% figure and the
        // parallel-files advice.
        for (var i = 0; i < 20; i++) dir.Write($"src/f{i}.txt", "small");

        var result = await SpeedDiagnostic.AnalyzeAsync(dir.PathOf("src"), dir.PathOf("dst"), 5);

        Assert.Equal(20, result.TotalFileCount);
        Assert.Contains(result.Issues, i => i.Category == "Dateien" && i.Severity == IssueSeverity.Warning);
        Assert.Contains(result.Recommendations, r => r.Contains("Parallele Dateien"));
        var summary = result.GetSummary();
        Assert.Contains("100% der Dateien sind kleiner als 64 KB", summary);
        Assert.Contains("→ Aktiviere 'Parallele Dateien'", summary);
    }

    [Fact]
    public async Task SpeedDiagnostic_GivesNoFalseAdviceForLocalCopy()
    {
        using var dir = new TestFolder();
        // At 100,000 bytes, the single file is over 64 KB, so no small-file warning applies. A
        // temp-folder destination is expected to report drive type Unknown.
        dir.Write("src/large.txt", new string('x', 100_000));

        var result = await SpeedDiagnostic.AnalyzeAsync(dir.PathOf("src"), dir.PathOf("dst"), 5);

        Assert.Equal("Unknown", result.DestDriveType);
        Assert.Equal("Geschwindigkeit ist im normalen Bereich für diese Konfiguration", Assert.Single(result.Recommendations));
    }

    [Fact]
    public async Task PostJobRunProgram_StartsTheProgram()
    {
        using var dir = new TestFolder();
        var marker = dir.PathOf("ran.txt");
        var script = dir.Write("post.sh", "#!/bin/sh\necho \"$1\" > \"$2\"\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // An empty program path must be ignored without throwing, before the real call.
        SystemActions.ExecutePostJobAction(PostJobAction.RunProgram, "", "");
        SystemActions.ExecutePostJobAction(PostJobAction.RunProgram, script, $"fertig \"{marker}\"");

        // The program is started without waiting for it to finish. The test therefore polls up to
        // 100 times at 50 ms, about 5 seconds, until the script has written the marker.
        for (var i = 0; i < 100 && !(File.Exists(marker) && new FileInfo(marker).Length > 0); i++) await Task.Delay(50);
        Assert.Equal("fertig", File.ReadAllText(marker).Trim());
    }

    [Fact]
    public void NetworkReconnect_AnswersWithoutNetworkCalls()
    {
        using var dir = new TestFolder();

        // Only the third case looks like a UNC path, and it has nothing after the server name.
        Assert.Equal((true, "Pfad ist bereits erreichbar"), NetworkReconnect.Reconnect(dir.Root));
        Assert.Equal((false, "Kein Netzwerkpfad"), NetworkReconnect.Reconnect(dir.PathOf("missing")));
        Assert.Equal((false, "Ungültiger UNC-Pfad"), NetworkReconnect.Reconnect(@"\\server"));
    }
}
