namespace cynotia.FileCopy.Models;

/// <summary>
/// Gespeicherte Programmeinstellungen. Die Vorgaben gleichen denen des MainViewModel, weil ein
/// erster Start sie über dessen Felder lädt.
/// </summary>
public class AppSettings
{
    public bool IncludeSubfolders { get; set; } = true;
    public bool PreserveAttributes { get; set; } = true;
    public bool PreserveTimestamps { get; set; } = true;
    public bool OverwriteExisting { get; set; }
    public bool CopyEmptyDirectories { get; set; } = true;
    public bool SkipDamagedFiles { get; set; }
    public bool UndamagedFirst { get; set; }
    public bool VerifyWithHash { get; set; }
    public bool CreateLogFile { get; set; } = true;
    public int RecoveryLevel { get; set; } = 50;
    public int MaxRetries { get; set; } = 3;

    public bool SyncOnlyNewer { get; set; } = true;
    public bool SyncCompareSize { get; set; } = true;
    public bool SyncDeleteOrphans { get; set; }
    public bool SyncDryRun { get; set; }

    public List<string> ExcludePatterns { get; set; } = new() { "*.tmp", "*.bak", "~$*", "Thumbs.db", "desktop.ini", ".DS_Store" };
    public long MaxFileSizeMB { get; set; }
    public bool LimitBandwidth { get; set; }
    public int MaxBandwidthMBps { get; set; } = 50;

    public bool PlaySoundOnComplete { get; set; } = true;
    public bool SendEmailOnComplete { get; set; }
    public string EmailSmtpServer { get; set; } = string.Empty;
    public int EmailSmtpPort { get; set; } = 587;
    public string EmailFrom { get; set; } = string.Empty;
    public string EmailTo { get; set; } = string.Empty;
    public string EmailUsername { get; set; } = string.Empty;
    public string EmailPassword { get; set; } = string.Empty;
    public bool EmailUseSsl { get; set; } = true;

    public bool MinimizeToTray { get; set; }
    public bool StartMinimized { get; set; }
    public bool DarkMode { get; set; }
    public bool StartWithWindows { get; set; }

    public List<FavoritePath> FavoritePaths { get; set; } = new();
    public List<JobHistoryEntry> JobHistory { get; set; } = new();
    public int MaxHistoryEntries { get; set; } = 100;
}
