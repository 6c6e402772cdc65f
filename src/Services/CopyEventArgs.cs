using cynotia.FileCopy.Models;

namespace cynotia.FileCopy.Services;

/// <summary>
/// Ereignisargumente für den Fortschritt beim Kopieren einer Datei
/// </summary>
public class FileProgressEventArgs : EventArgs
{
    public string SourcePath { get; set; } = string.Empty;
    public string DestinationPath { get; set; } = string.Empty;
    public long BytesCopied { get; set; }
    public long TotalBytes { get; set; }
    public long CurrentPosition { get; set; }
    /// <summary>
    /// Returns 0 when TotalBytes is zero or negative, avoiding division by zero; 512 of 2048 bytes
    /// gives 25.
    /// </summary>
    public double ProgressPercent => TotalBytes > 0 ? (double)BytesCopied * 100 / TotalBytes : 0;
}

/// <summary>
/// Ereignisargumente für eine fertig kopierte Datei
/// </summary>
public class FileResultEventArgs : EventArgs
{
    public FileResult Result { get; }

    public FileResultEventArgs(FileResult result)
    {
        Result = result;
    }
}

/// <summary>
/// Ereignisargumente für eine Log-Meldung
/// </summary>
public class LogEventArgs : EventArgs
{
    public string Message { get; }
    public LogLevel Level { get; }
    /// <summary>
    /// Captured when the instance is constructed, not when a handler receives it.
    /// </summary>
    public DateTime Timestamp { get; } = DateTime.Now;

    public LogEventArgs(string message, LogLevel level = LogLevel.Info)
    {
        Message = message;
        Level = level;
    }
}
