namespace cynotia.FileCopy.Models;

/// <summary>Eine Zeile des Protokolls.</summary>
public class LogEntry
{
    public DateTime Timestamp { get; set; }
    public LogLevel Level { get; set; }
    public string Message { get; set; } = string.Empty;
}
