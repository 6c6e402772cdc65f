using System.IO.Enumeration;

namespace cynotia.FileCopy.Models;

/// <summary>Einstellungen eines Laufs, beim Start aus der Oberfläche übernommen.</summary>
public class CopySettings
{
    public bool IncludeSubfolders { get; set; } = true;
    public bool CopyAttributes { get; set; } = true;
    public bool OverwriteExisting { get; set; }
    public bool OnlyNewerFiles { get; set; }
    public bool CopyEmptyFolders { get; set; }

    // Beschädigte Dateien
    public bool SkipDamagedFiles { get; set; }
    public bool RobustMode { get; set; }
    /// <summary>0 = 64 KB, 1 = 16 KB, 2 = 4 KB, höher = 512 Byte Blöcke.</summary>
    public int RecoveryIntensity { get; set; }
    public int RetryCount { get; set; } = 3;
    public bool VerifyWithHash { get; set; }
    /// <summary>MD5, SHA256 oder SHA512.</summary>
    public string HashAlgorithm { get; set; } = "SHA256";

    // Synchronisation
    public bool SyncOnlyNewer { get; set; }
    public bool SyncCompareSize { get; set; }
    public bool SyncDeleteOrphans { get; set; }
    public bool SyncDryRun { get; set; }
    public bool SyncUseTimeFilter { get; set; }
    public DateTime SyncAfterDate { get; set; }

    // Bandbreite
    public bool LimitBandwidth { get; set; }
    public double MaxBandwidthMBps { get; set; }
    public long MaxBandwidthBytesPerSecond => (long)(MaxBandwidthMBps * 1024 * 1024);

    // Filter
    public List<string> ExcludePatterns { get; set; } = new();
    public List<string> ExcludeFolders { get; set; } = new();
    /// <summary>Größte Datei in Bytes; 0 = unbegrenzt.</summary>
    public long MaxFileSize { get; set; }
    public bool UseIncludeFilter { get; set; }
    public List<string> IncludePatterns { get; set; } = new();

    // Erweitert
    public bool AutoSaveLog { get; set; }
    /// <summary>Leer: das Log wird im Ziel gespeichert.</summary>
    public string LogDirectory { get; set; } = string.Empty;
    public bool VerboseLogging { get; set; }
    public bool UseVSS { get; set; }
    public bool DryRun { get; set; }
    public int ParallelFileCount { get; set; } = 1;
    public bool UseDeltaSync { get; set; }
    public int DeltaSyncBlockSizeKB { get; set; } = 64;

    // Benachrichtigung
    public bool PlaySoundOnComplete { get; set; }
    public bool SendEmailOnComplete { get; set; }
    public string SmtpServer { get; set; } = string.Empty;
    public int SmtpPort { get; set; }
    public string SmtpUsername { get; set; } = string.Empty;
    public string SmtpPassword { get; set; } = string.Empty;
    public bool SmtpUseSsl { get; set; }
    public string EmailRecipient { get; set; } = string.Empty;
    public bool MinimizeToTray { get; set; }

    /// <summary>Blockgröße für das robuste Kopieren, wie RecoveryLevelText sie nennt.</summary>
    public int CalculatedBlockSize => RecoveryIntensity switch
    {
        0 => 64 * 1024,
        1 => 16 * 1024,
        2 => 4 * 1024,
        _ => 512
    };

    /// <summary>Leseversuche je Block, mindestens einer.</summary>
    public int CalculatedRetries => Math.Max(1, RetryCount);

    /// <summary>
    /// Eine Datei fällt heraus, wenn ihr Name einem Ausschlussmuster entspricht, sie größer als
    /// MaxFileSize ist oder der Einschlussfilter aktiv ist und keines seiner Muster passt.
    /// </summary>
    public bool ShouldExclude(string fileName, long size)
    {
        if (Matches(ExcludePatterns, fileName)) return true;
        if (MaxFileSize > 0 && size > MaxFileSize) return true;
        return UseIncludeFilter && IncludePatterns.Count > 0 && !Matches(IncludePatterns, fileName);
    }

    /// <summary>Ein Ordner fällt heraus, wenn sein Name einem Ausschlussordner entspricht; "." nie.</summary>
    public bool ShouldExcludeFolder(string folderName) => folderName != "." && Matches(ExcludeFolders, folderName);

    /// <summary>Platzhalter * und ?, ohne Beachtung der Groß-/Kleinschreibung.</summary>
    private static bool Matches(List<string> patterns, string name) =>
        patterns.Any(p => FileSystemName.MatchesSimpleExpression(p, name, ignoreCase: true));
}
