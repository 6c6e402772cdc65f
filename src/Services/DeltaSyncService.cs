using System.IO;

namespace cynotia.FileCopy.Services;

/// <summary>Ergebnis eines Delta-Syncs.</summary>
public class DeltaSyncResult
{
    public long BytesCopied { get; set; }
    public long BlocksCopied { get; set; }
    public long BlocksSkipped { get; set; }
}

/// <summary>
/// Aktualisiert eine bestehende Zieldatei blockweise: nur Blöcke, die sich von der Quelle
/// unterscheiden, werden geschrieben; danach hat das Ziel genau Länge und Inhalt der Quelle.
/// </summary>
public class DeltaSyncService
{
    public async Task<DeltaSyncResult> SyncFileAsync(string source, string destination, int blockSize, CancellationToken ct)
    {
        var result = new DeltaSyncResult();
        var sourceBuffer = new byte[blockSize];
        var destBuffer = new byte[blockSize];

        await using var sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, blockSize);
        await using var destStream = new FileStream(destination, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, blockSize);

        long position = 0;
        int read;
        while ((read = await sourceStream.ReadAtLeastAsync(sourceBuffer, blockSize, throwOnEndOfStream: false, ct)) > 0)
        {
            destStream.Position = position;
            var destRead = await destStream.ReadAtLeastAsync(destBuffer.AsMemory(0, read), read, throwOnEndOfStream: false, ct);

            if (destRead == read && sourceBuffer.AsSpan(0, read).SequenceEqual(destBuffer.AsSpan(0, read)))
            {
                result.BlocksSkipped++;
            }
            else
            {
                destStream.Position = position;
                await destStream.WriteAsync(sourceBuffer.AsMemory(0, read), ct);
                result.BlocksCopied++;
                result.BytesCopied += read;
            }
            position += read;
        }

        destStream.SetLength(position);
        return result;
    }
}
