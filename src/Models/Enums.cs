namespace cynotia.FileCopy.Models;

/// <summary>Betriebsart eines Jobs.</summary>
public enum JobMode
{
    Copy,
    Sync,
    Mirror
}

/// <summary>Zustand eines Jobs; der Planer startet nur wartende Jobs.</summary>
public enum JobStatus
{
    Pending,
    Running,
    Completed,
    CompletedWithErrors,
    Cancelled,
    Failed
}

/// <summary>
/// Aktion nach Abschluss eines Jobs. Die Werte folgen der Reihenfolge der Auswahlliste
/// (MainViewModel.SelectedPostJobAction).
/// </summary>
public enum PostJobAction
{
    None = 0,
    Shutdown = 1,
    Hibernate = 2,
    Sleep = 3,
    LogOff = 4,
    LockWorkstation = 5,
    RunProgram = 6
}

/// <summary>
/// Wiederholung eines geplanten Jobs. Der Index der Auswahlliste wird direkt umgewandelt;
/// ein einmaliger Job wiederholt sich nicht, daher sind Once und None derselbe Wert.
/// </summary>
public enum ScheduleRepeat
{
    Once = 0,
    None = Once,
    Daily = 1,
    Weekly = 2,
    Monthly = 3
}

/// <summary>Stufe eines Protokolleintrags.</summary>
public enum LogLevel
{
    Info,
    Warning,
    Error
}

/// <summary>Ergebnis einer einzelnen Datei.</summary>
public enum FileResultStatus
{
    Success,
    Verified,
    Skipped,
    Failed,
    PartialSuccess,
    VerificationFailed
}
