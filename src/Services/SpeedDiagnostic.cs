/*
 * Builds a one-off speed report for a copy from a source path to a destination path. AnalyzeAsync
 * fills one DiagnosticResult on a worker thread by running the network, drive, file and system
 * checks in turn. Each check sets fields and adds DiagnosticIssue entries, and
 * GenerateRecommendations must run last because it reads those fields. Every check catches its own
 * failures, so a failed check leaves its fields at their defaults instead of ending the report.
 * GetSummary turns the finished result into text.
 */
using System.IO;
using System.Net.NetworkInformation;

namespace cynotia.FileCopy.Services;

/// <summary>
/// Analyzes copy operations to identify performance bottlenecks.
/// Provides actionable recommendations for improving transfer speed.
/// </summary>
public class SpeedDiagnostic
{
    /// <summary>
    /// Analyze a copy operation and provide diagnostic feedback.
    /// </summary>
    public static async Task<DiagnosticResult> AnalyzeAsync(string sourcePath, string destPath, double currentSpeedMBps)
    {
        var result = new DiagnosticResult
        {
            CurrentSpeedMBps = currentSpeedMBps,
            Timestamp = DateTime.Now
        };

        // The checks block (a full directory scan, a 100 ms CPU sample, a process listing), so
        // they run off the caller's thread. They share the result object and run strictly one
        // after another.
        await Task.Run(() =>
        {
            // Check network connectivity
            AnalyzeNetwork(result, sourcePath, destPath);

            // Check disk performance
            AnalyzeDrives(result, sourcePath, destPath);

            // Check file characteristics
            AnalyzeFiles(result, sourcePath);

            // Check system resources
            AnalyzeSystem(result);

            // Generate recommendations
            GenerateRecommendations(result);
        });

        return result;
    }

    /// <summary>
    /// Decides whether either side is remote and, if so, takes the fastest active non-loopback
    /// adapter as the network limit. With two local paths it records an info issue and leaves
    /// NetworkSpeedMbps and TheoreticalMaxMBps at 0.
    /// </summary>
    private static void AnalyzeNetwork(DiagnosticResult result, string source, string dest)
    {
        // A leading double backslash marks a UNC share path.
        var sourceIsNetwork = source.StartsWith("\\\\");
        var destIsNetwork = dest.StartsWith("\\\\");

        // A path that starts with a letter is also treated as remote when that letter is a mapped
        // network drive. The length check guards the index on empty or one-character paths.
        result.SourceIsNetwork = sourceIsNetwork || (source.Length >= 2 && IsNetworkDrive(source[0]));
        result.DestIsNetwork = destIsNetwork || (dest.Length >= 2 && IsNetworkDrive(dest[0]));

        if (!result.SourceIsNetwork && !result.DestIsNetwork)
        {
            result.Issues.Add(new DiagnosticIssue
            {
                Category = "Netzwerk",
                Description = "Beide Pfade sind lokal - Netzwerk ist nicht der Flaschenhals",
                Severity = IssueSeverity.Info
            });
            return;
        }

        try
        {
            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .ToList();

            foreach (var adapter in adapters)
            {
                // NetworkInterface.Speed is in bits per second, so dividing by 1,000,000 gives
                // Mbps. Integer division drops any fraction.
                var speedMbps = adapter.Speed / 1_000_000;
                // Every qualifying adapter counts, not only the one the copy uses. For example, a
                // 1000 Mbps adapter gives 1000 / 8.0 = 125 MB/s as the theoretical maximum below.
                result.NetworkSpeedMbps = Math.Max(result.NetworkSpeedMbps, speedMbps);

                if (speedMbps < 1000)
                {
                    result.Issues.Add(new DiagnosticIssue
                    {
                        Category = "Netzwerk",
                        Description = $"Adapter '{adapter.Name}' hat nur {speedMbps} Mbps (nicht Gigabit)",
                        Severity = IssueSeverity.Warning
                    });
                }
            }

            // Calculate theoretical maximum
            result.TheoreticalMaxMBps = result.NetworkSpeedMbps / 8.0; // Mbps to MB/s
        }
        catch (Exception ex)
        {
            result.Issues.Add(new DiagnosticIssue
            {
                Category = "Netzwerk",
                Description = $"Konnte Netzwerk nicht analysieren: {ex.Message}",
                Severity = IssueSeverity.Warning
            });
        }
    }

    /// <summary>
    /// Reads drive type and free space only for paths that start with a letter. UNC paths fail
    /// char.IsLetter and keep "Unknown". Any exception silently skips the rest of this check.
    /// </summary>
    private static void AnalyzeDrives(DiagnosticResult result, string source, string dest)
    {
        try
        {
            if (source.Length >= 2 && char.IsLetter(source[0]))
            {
                var drive = new DriveInfo(source.Substring(0, 1));
                if (drive.IsReady)
                {
                    result.SourceDriveType = drive.DriveType.ToString();
                    // Bytes are divided by 1024³, so the value is in binary gigabytes.
                    result.SourceFreeSpaceGB = drive.AvailableFreeSpace / (1024.0 * 1024 * 1024);
                }
            }

            if (dest.Length >= 2 && char.IsLetter(dest[0]))
            {
                var drive = new DriveInfo(dest.Substring(0, 1));
                if (drive.IsReady)
                {
                    result.DestDriveType = drive.DriveType.ToString();
                    result.DestFreeSpaceGB = drive.AvailableFreeSpace / (1024.0 * 1024 * 1024);

                    // Only a ready drive's free space is judged; an unreadable or UNC
                    // destination keeps DestDriveType "Unknown" and gets no free-space advice.
                    if (result.DestFreeSpaceGB < 10)
                    {
                        result.Issues.Add(new DiagnosticIssue
                        {
                            Category = "Speicher",
                            Description = $"Wenig Speicherplatz auf Ziellaufwerk: {result.DestFreeSpaceGB:F1} GB frei",
                            Severity = result.DestFreeSpaceGB < 1 ? IssueSeverity.Critical : IssueSeverity.Warning
                        });
                    }
                }
            }

            // Check for slow drives
            if (result.SourceDriveType == "Fixed" || result.DestDriveType == "Fixed")
            {
                result.Issues.Add(new DiagnosticIssue
                {
                    Category = "Laufwerk",
                    Description = "Mechanische Festplatten (HDD) sind langsamer als SSDs, besonders bei vielen kleinen Dateien",
                    Severity = IssueSeverity.Info
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// Profiles the files only when the source is a directory. A single-file source leaves the
    /// count, average and percentage at 0.
    /// </summary>
    private static void AnalyzeFiles(DiagnosticResult result, string source)
    {
        try
        {
            if (Directory.Exists(source))
            {
                // Scans the whole tree up front. Folders that cannot be read are skipped, hidden and
                // system files are counted.
                var files = Directory.GetFiles(source, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 });
                result.TotalFileCount = files.Length;

                // Files whose size cannot be read become 0 and are dropped together with empty
                // files. They still count in TotalFileCount but not in the average or the
                // small-file share.
                var sizes = files.Select(f =>
                {
                    try { return new FileInfo(f).Length; }
                    catch { return 0L; }
                }).Where(s => s > 0).ToList();

                if (sizes.Count > 0)
                {
                    result.AverageFileSizeKB = sizes.Average() / 1024;
                    // For example, 30 of 40 sized files under 65,536 bytes gives 30 * 100.0 / 40 =
                    // 75%.
                    result.SmallFilesPercent = sizes.Count(s => s < 64 * 1024) * 100.0 / sizes.Count;

                    if (result.SmallFilesPercent > 50)
                    {
                        result.Issues.Add(new DiagnosticIssue
                        {
                            Category = "Dateien",
                            Description = $"{result.SmallFilesPercent:F0}% der Dateien sind kleiner als 64 KB - dies verlangsamt den Kopiervorgang erheblich",
                            Severity = IssueSeverity.Warning
                        });
                    }

                    // This is checked only when at least one file has a nonzero size, so a tree of
                    // only empty files never raises it.
                    if (result.TotalFileCount > 10000)
                    {
                        result.Issues.Add(new DiagnosticIssue
                        {
                            Category = "Dateien",
                            Description = $"Sehr viele Dateien ({result.TotalFileCount:N0}) - Overhead durch Dateisystem-Operationen",
                            Severity = IssueSeverity.Info
                        });
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Samples total CPU load and looks for known scanner processes. Each part has its own try, so
    /// a failure in one leaves the other's result intact.
    /// </summary>
    private static void AnalyzeSystem(DiagnosticResult result)
    {
        try
        {
            // Check CPU usage
            using var cpuCounter = new System.Diagnostics.PerformanceCounter("Processor", "% Processor Time", "_Total");
            // The first NextValue of a rate counter has no earlier sample to compare with. The
            // value read after the 100 ms pause is the load over that interval.
            cpuCounter.NextValue();
            Thread.Sleep(100);
            result.CpuUsagePercent = cpuCounter.NextValue();

            if (result.CpuUsagePercent > 80)
            {
                result.Issues.Add(new DiagnosticIssue
                {
                    Category = "System",
                    Description = $"Hohe CPU-Auslastung: {result.CpuUsagePercent:F0}%",
                    Severity = IssueSeverity.Warning
                });
            }
        }
        catch { }

        // Check for common slowdown apps
        try
        {
            // Each running process name is matched case-insensitively against these name
            // fragments. Only the first match is reported.
            var avProcesses = new[] { "MsMpEng", "avp", "avgnt", "avguard", "Norton", "McShield" };
            var processes = System.Diagnostics.Process.GetProcesses();
            var detectedAv = processes
                .Where(p => avProcesses.Any(av => p.ProcessName.Contains(av, StringComparison.OrdinalIgnoreCase)))
                .Select(p => p.ProcessName)
                .FirstOrDefault();
            // Every Process object from GetProcesses is disposed once its name has been read.
            foreach (var process in processes)
            {
                process.Dispose();
            }

            if (detectedAv != null)
            {
                result.AntivirusActive = true;
                result.Issues.Add(new DiagnosticIssue
                {
                    Category = "Antivirus",
                    Description = $"Antivirus aktiv ({detectedAv}) - Echtzeit-Scans können Kopieren verlangsamen",
                    Severity = IssueSeverity.Info
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// Turns the collected fields into advice strings, in a fixed order. It needs every analyzer to
    /// have run first.
    /// </summary>
    private static void GenerateRecommendations(DiagnosticResult result)
    {
        // Calculate efficiency
        if (result.TheoreticalMaxMBps > 0)
        {
            // Stays 0 with no network maximum, so the network branch below sees an efficiency
            // of 0.
            result.EfficiencyPercent = (result.CurrentSpeedMBps / result.TheoreticalMaxMBps) * 100;
        }

        // Add recommendations based on issues

        if (result.SmallFilesPercent > 50)
        {
            result.Recommendations.Add("Aktiviere 'Parallele Dateien' (4-8) um kleine Dateien schneller zu kopieren");
        }

        if (result.SourceIsNetwork || result.DestIsNetwork)
        {
            // An efficiency of 0 from a missing network maximum also counts as below 50, so a
            // failed or empty adapter query still yields this advice.
            if (result.EfficiencyPercent < 50)
            {
                result.Recommendations.Add("Prüfe Netzwerk-Switches und Kabel (Cat5e/Cat6 für Gigabit erforderlich)");
                result.Recommendations.Add("Deaktiviere vorübergehend den Echtzeit-Virenscanner");
            }

            // A NetworkSpeedMbps of 0, from no active adapters or a failed query, also triggers
            // this.
            if (result.NetworkSpeedMbps < 1000)
            {
                result.Recommendations.Add("Netzwerkadapter unterstützt kein Gigabit - Hardware-Upgrade empfohlen");
            }
        }

        if (result.AntivirusActive)
        {
            result.Recommendations.Add("Füge Quell- und Zielordner zu den Antivirus-Ausnahmen hinzu");
        }

        // The "Unknown" check keeps the default 0 GB of an unread drive from counting as low
        // space.
        if (result.DestDriveType != "Unknown" && result.DestFreeSpaceGB < 10)
        {
            result.Recommendations.Add("Mehr Speicherplatz auf dem Ziellaufwerk freigeben");
        }

        // Runs only when no earlier rule fired. With local paths there is no network to blame,
        // so the "normal" message is given rather than the bandwidth and traffic advice.
        if (result.Recommendations.Count == 0)
        {
            // For a network copy to get here, efficiency is at least 50 and the adapter is at
            // least 1000 Mbps. The else branch therefore covers 50 to 70%. For example, 100 MB/s
            // against 125 MB/s is 80%, which gives the normal message.
            if (!(result.SourceIsNetwork || result.DestIsNetwork) || result.EfficiencyPercent > 70)
            {
                result.Recommendations.Add("Geschwindigkeit ist im normalen Bereich für diese Konfiguration");
            }
            else
            {
                result.Recommendations.Add("Versuche 'Bandbreitenbegrenzung' zu deaktivieren falls aktiv");
                result.Recommendations.Add("Starte den Kopiervorgang zu Zeiten mit weniger Netzwerk-Traffic");
            }
        }
    }

    /// <summary>
    /// DriveInfo throws for a character that is not a valid drive letter, and that case reports
    /// false.
    /// </summary>
    private static bool IsNetworkDrive(char driveLetter)
    {
        try
        {
            var drive = new DriveInfo(driveLetter.ToString());
            return drive.DriveType == DriveType.Network;
        }
        catch { return false; }
    }
}

/// <summary>
/// Collects what the checks found. A drive type of "Unknown" means the drive was not read, and
/// GenerateRecommendations tests for that value.
/// </summary>
public class DiagnosticResult
{
    public DateTime Timestamp { get; set; }
    public double CurrentSpeedMBps { get; set; }
    public double TheoreticalMaxMBps { get; set; }
    public double EfficiencyPercent { get; set; }

    public bool SourceIsNetwork { get; set; }
    public bool DestIsNetwork { get; set; }
    public double NetworkSpeedMbps { get; set; }

    public string SourceDriveType { get; set; } = "Unknown";
    public string DestDriveType { get; set; } = "Unknown";
    public double SourceFreeSpaceGB { get; set; }
    public double DestFreeSpaceGB { get; set; }

    public int TotalFileCount { get; set; }
    public double AverageFileSizeKB { get; set; }
    public double SmallFilesPercent { get; set; }

    public double CpuUsagePercent { get; set; }
    public bool AntivirusActive { get; set; }

    public List<DiagnosticIssue> Issues { get; } = new();
    public List<string> Recommendations { get; } = new();

    /// <summary>
    /// Builds a multi-line text report. Issues are ordered by the numeric IssueSeverity value,
    /// highest first, and recommendations keep the order they were added in.
    /// </summary>
    public string GetSummary()
    {
        var lines = new List<string>
        {
            "═══════════════════════════════════════════════════",
            "           GESCHWINDIGKEITS-DIAGNOSE",
            "═══════════════════════════════════════════════════",
            "",
            $"Aktuelle Geschwindigkeit:   {CurrentSpeedMBps:F1} MB/s",
            $"Theoretisches Maximum:      {TheoreticalMaxMBps:F1} MB/s",
            $"Effizienz:                  {EfficiencyPercent:F0}%",
            "",
            "───────────────────────────────────────────────────",
            "                  ANALYSE",
            "───────────────────────────────────────────────────"
        };

        foreach (var issue in Issues.OrderByDescending(i => i.Severity))
        {
            var icon = issue.Severity switch
            {
                IssueSeverity.Critical => "❌",
                IssueSeverity.Warning => "⚠\uFE0F",
                _ => "ℹ\uFE0F"
            };
            lines.Add($"{icon} [{issue.Category}] {issue.Description}");
        }

        lines.Add("");
        lines.Add("───────────────────────────────────────────────────");
        lines.Add("                EMPFEHLUNGEN");
        lines.Add("───────────────────────────────────────────────────");
        
        foreach (var rec in Recommendations)
        {
            lines.Add($"→ {rec}");
        }

        lines.Add("");
        lines.Add("═══════════════════════════════════════════════════");

        // Lines are joined with the platform's newline.
        return string.Join(Environment.NewLine, lines);
    }
}

public class DiagnosticIssue
{
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public IssueSeverity Severity { get; set; }
}
