namespace cynotia.FileCopy.Models;

/// <summary>Ergebnis des Kopierens einer einzelnen Datei.</summary>
public class FileResult
{
    public string SourcePath { get; set; } = string.Empty;
    public string DestinationPath { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public long BytesCopied { get; set; }
    public long BytesLost { get; set; }
    public FileResultStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public string? SourceHash { get; set; }
    public string? DestinationHash { get; set; }

    /// <summary>Beide Prüfsummen sind vorhanden und gleich.</summary>
    public bool HashMatch => !string.IsNullOrEmpty(SourceHash) && SourceHash == DestinationHash;
}
