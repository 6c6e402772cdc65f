/*
 * Copies a folder tree to a destination with several files in flight at once and reports progress
 * through events. CopyAsync resets the counters, lists every file that passes the settings'
 * filters, sums their sizes, then hands the list to Parallel.ForEachAsync. Each worker streams one
 * file in 1 MB chunks, updating the shared byte counter, throttling, reporting progress, and
 * optionally copying dates and attributes and verifying by SHA-256. Pause, Resume and Cancel may
 * be called from another thread during a run: pause blocks workers on a shared event, and cancel
 * trips a token that every wait, read and write observes.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using cynotia.FileCopy.Models;

namespace cynotia.FileCopy.Services;

/// <summary>
/// Multi-threaded File Copier
/// </summary>
public class ParallelFileCopier
{
    private readonly CopySettings _settings;
    private readonly int _parallelCount;
    private readonly CancellationTokenSource _cts;
    /// <summary>
    /// The event starts signalled, so workers run; once it is reset, each worker stops at its next
    /// wait, between chunks or before starting a file.
    /// </summary>
    private readonly ManualResetEventSlim _pauseEvent;

    /// <summary>
    /// All workers share these counters. The byte and file counts change through Interlocked, and
    /// the totals are set once per run before any worker starts.
    /// </summary>
    private long _totalBytes;
    private long _copiedBytes;
    private long _totalFiles;
    private long _copiedFiles;
    private long _failedFiles;
    private readonly ConcurrentBag<string> _errors;
    private DateTime _startTime;

    /// <summary>
    /// The arguments are percent, file count text, average bytes per second and estimated seconds
    /// left. All events fire on worker threads, possibly at the same time, so a UI subscriber has
    /// to marshal to its own thread.
    /// </summary>
    public event Action<double, string, long, long>? ProgressChanged;
    public event Action<string>? FileCompleted;
    public event Action<string, string>? FileFailed;
    public event Action<CopyStatistics>? Completed;

    public bool IsPaused { get; private set; }
    public bool IsRunning { get; private set; }

    public ParallelFileCopier(CopySettings settings, int parallelCount = 4)
    {
        _settings = settings;
        // Out-of-range worker counts are clamped: 0 becomes 1 and 32 becomes 16.
        _parallelCount = Math.Clamp(parallelCount, 1, 16);
        // One token source lives as long as the instance, so after Cancel every later CopyAsync on
        // this object starts already cancelled.
        _cts = new CancellationTokenSource();
        _pauseEvent = new ManualResetEventSlim(true);
        _errors = new ConcurrentBag<string>();
    }

    public async Task CopyAsync(string source, string destination, CancellationToken ct = default)
    {
        // Either the caller's token or Cancel stops the run, and the linked source is disposed
        // when the method ends.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        var token = linkedCts.Token;

        IsRunning = true;
        _startTime = DateTime.Now;
        _copiedBytes = 0;
        _copiedFiles = 0;
        _failedFiles = 0;
        _errors.Clear();

        try
        {
            // Sammle alle Dateien
            var files = CollectFiles(source);
            // Sizes are taken at listing time, so if a file changes size before it is copied, the
            // copied bytes and the percentage no longer match the total exactly.
            _totalFiles = files.Count;
            _totalBytes = files.Sum(f => f.Size);

            Directory.CreateDirectory(destination);

            // Parallel Copy
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = _parallelCount,
                CancellationToken = token
            };

            // On cancellation ForEachAsync throws OperationCanceledException out of this method,
            // so Completed is not raised and only the finally block runs.
            await Parallel.ForEachAsync(files, parallelOptions, async (file, ct) =>
            {
                _pauseEvent.Wait(ct); // Support pause

                var relativePath = Path.GetRelativePath(source, file.FullPath);
                var destPath = Path.Combine(destination, relativePath);

                try
                {
                    // Zielverzeichnis erstellen
                    var destDir = Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }

                    // Datei kopieren mit Fortschritt
                    await CopyFileWithProgressAsync(file.FullPath, destPath, file.Size, ct);

                    Interlocked.Increment(ref _copiedFiles);
                    FileCompleted?.Invoke(file.FullPath);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed file is counted and reported but does not stop the other files.
                    // Cancellation is no file error and ends ForEachAsync.
                    Interlocked.Increment(ref _failedFiles);
                    _errors.Add($"{file.FullPath}: {ex.Message}");
                    FileFailed?.Invoke(file.FullPath, ex.Message);
                }
            });

            var stats = new CopyStatistics
            {
                TotalFiles = _totalFiles,
                TotalBytes = _totalBytes,
                CopiedFiles = _copiedFiles,
                CopiedBytes = _copiedBytes,
                FailedFiles = _failedFiles,
                StartTime = _startTime,
                EndTime = DateTime.Now
            };

            // This is raised only after the loop ends without cancellation, and failed files
            // appear as a count in the statistics rather than as an exception.
            Completed?.Invoke(stats);
        }
        finally
        {
            IsRunning = false;
        }
    }

    private async Task CopyFileWithProgressAsync(string source, string dest, long fileSize, CancellationToken ct)
    {
        const int bufferSize = 1024 * 1024; // 1MB Buffer für große Dateien
        var buffer = new byte[bufferSize];
        long fileCopied = 0;

        // FileOptions für optimale Performance bei großen Dateien
        var options = FileOptions.SequentialScan | FileOptions.Asynchronous;

        await using var sourceStream = new FileStream(
            source, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, options);
        // FileMode.Create overwrites an existing destination file. FileShare.None locks it until
        // the write loop ends.
        await using var destStream = new FileStream(
            dest, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize, options);

        int bytesRead;
        while ((bytesRead = await sourceStream.ReadAsync(buffer, ct)) > 0)
        {
            _pauseEvent.Wait(ct); // Pause-Support

            await destStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
            fileCopied += bytesRead;
            Interlocked.Add(ref _copiedBytes, bytesRead);

            // Bandbreiten-Limit
            if (_settings.LimitBandwidth && _settings.MaxBandwidthMBps > 0)
            {
                // The throttle is global: the budget is the configured rate times the seconds
                // since the run began, compared with the bytes all workers have copied. At 10 MB/s
                // after 2 s the budget is 20 MB, so with 25 MB copied the 5 MB excess gives 500
                // ms.
                var elapsed = (DateTime.Now - _startTime).TotalSeconds;
                var maxBytes = _settings.MaxBandwidthBytesPerSecond * elapsed;
                if (_copiedBytes > maxBytes)
                {
                    var delay = (int)((_copiedBytes - maxBytes) / _settings.MaxBandwidthBytesPerSecond * 1000);
                    // Delays of 10 ms or less are skipped and longer ones are capped at 500 ms, so
                    // a larger excess is worked off over several chunks.
                    if (delay > 10)
                        await Task.Delay(Math.Min(delay, 500), ct);
                }
            }

            ReportProgress();
        }

        // The destination is closed before its dates are set and before it is read again.
        await destStream.DisposeAsync();

        // Attribute kopieren
        if (_settings.CopyAttributes)
        {
            // Failures here are swallowed, so a file whose dates or attributes could not be set
            // still counts as copied.
            try
            {
                var sourceInfo = new FileInfo(source);
                File.SetCreationTime(dest, sourceInfo.CreationTime);
                File.SetLastWriteTime(dest, sourceInfo.LastWriteTime);
                File.SetAttributes(dest, sourceInfo.Attributes);
            }
            catch { }
        }

        // Hash-Verifikation
        if (_settings.VerifyWithHash)
        {
            // Both files are read in full again. A mismatch throws IOException, which the worker
            // counts as a failed file, and the written destination stays in place.
            var sourceHash = await ComputeHashAsync(source, ct);
            var destHash = await ComputeHashAsync(dest, ct);
            if (sourceHash != destHash)
            {
                throw new IOException("Hash-Verifikation fehlgeschlagen");
            }
        }
    }

    private void ReportProgress()
    {
        // With no bytes in total, from an empty run or only zero-length files, the percentage
        // would divide by zero, so nothing is reported.
        if (_totalBytes == 0) return;

        // Example: 50 MB of 200 MB after 10 s gives 25 percent, an average of 5 MB/s and 30 s
        // remaining.
        var percent = (double)_copiedBytes / _totalBytes * 100;
        var elapsed = (DateTime.Now - _startTime).TotalSeconds;
        var speed = elapsed > 0 ? _copiedBytes / elapsed : 0;
        var remaining = speed > 0 ? (_totalBytes - _copiedBytes) / speed : 0;

        ProgressChanged?.Invoke(percent, $"{_copiedFiles}/{_totalFiles} Dateien", (long)speed, (long)remaining);
    }

    private async Task<string> ComputeHashAsync(string path, CancellationToken ct)
    {
        using var sha = SHA256.Create();
        await using var stream = File.OpenRead(path);
        var hash = await sha.ComputeHashAsync(stream, ct);
        return Convert.ToHexString(hash);
    }

    private record FileEntry
    {
        public string FullPath { get; init; } = "";
        public long Size { get; init; }
    }

    private List<FileEntry> CollectFiles(string path)
    {
        var files = new List<FileEntry>();
        // Folders that cannot be read are skipped; hidden and system files are listed.
        var option = new EnumerationOptions { RecurseSubdirectories = _settings.IncludeSubfolders, IgnoreInaccessible = true, AttributesToSkip = 0 };

        // Exclusion by name and size is checked first, then each folder segment between the root
        // and the file.
        foreach (var file in Directory.EnumerateFiles(path, "*", option))
        {
            // A file that vanishes or cannot be read between listing and FileInfo.Length is
            // dropped quietly instead of failing the whole listing.
            try
            {
                var info = new FileInfo(file);

                if (_settings.ShouldExclude(info.Name, info.Length))
                    continue;

                // Ordnerpfad-Filter prüfen
                var folderPath = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(folderPath))
                {
                    // Root C:\src and file C:\src\bin\x\a.dll give the segments bin and x, while a
                    // file directly in the root gives the single segment ".".
                    var folderParts = Path.GetRelativePath(path, folderPath).Split(Path.DirectorySeparatorChar);
                    if (folderParts.Any(p => _settings.ShouldExcludeFolder(p)))
                        continue;
                }

                files.Add(new FileEntry { FullPath = file, Size = info.Length });
            }
            catch { }
        }

        return files;
    }

    public void Pause()
    {
        IsPaused = true;
        // A chunk that is already being written still finishes before its worker blocks.
        _pauseEvent.Reset();
    }

    public void Resume()
    {
        IsPaused = false;
        _pauseEvent.Set();
    }

    /// <summary>
    /// Cancelling also frees paused workers, because their waits observe the token and throw.
    /// </summary>
    public void Cancel() => _cts.Cancel();
}
