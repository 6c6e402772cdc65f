/*
 * Copies a single file or a directory tree, or syncs a directory one way, and reports progress,
 * per-file results and log lines through events. CopyAsync first scans the tree for totals.
 * CopyDirectoryAsync then walks each folder and hands every file to CopyFileRobustAsync. That
 * method picks delta sync, a block-wise copy that retries and zero-fills unreadable blocks, or a
 * plain buffered copy, and can then copy timestamps and attributes and verify hashes. SyncAsync
 * builds a list of new or changed files, copies each through CopyFileRobustAsync with overwrite
 * forced, and can then delete destination files that have no source. Statistics and FileResults
 * are per-run state, reset at each start and written under a lock where parallel copies touch
 * them; Pause, Resume and Cancel steer the running operation through a shared monitor and a linked
 * token source.
 */
using System.IO;
using System.Security.Cryptography;
using cynotia.FileCopy.Models;

namespace cynotia.FileCopy.Services;

/// <summary>
/// Robuster Datei-Kopierer mit Bad-Sektor-Toleranz, Retry-Mechanismus und erweiterten Features
/// </summary>
public class RobustFileCopier
{
    /// <summary>
    /// PreviewAsync flips DryRun on this same settings object for the length of one run, so any
    /// other code holding that object sees DryRun set to true meanwhile.
    /// </summary>
    private readonly CopySettings _settings;
    private readonly BandwidthLimiter _bandwidthLimiter;
    /// <summary>
    /// CopyAsync and SyncAsync replace this at each start with a source linked to the caller's
    /// token, so cancelling either one stops the run. Cancel acts on whichever source was created
    /// last.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Written only under _pauseLock. The copy loops poll it through WaitIfPausedAsync between
    /// files and between chunks, so a pause takes hold at the next block boundary and never in the
    /// middle of a write.
    /// </summary>
    private bool _isPaused;
    /// <summary>
    /// Set by Pause and read by Resume to add the length of the pause that just ended to
    /// _totalPauseTime.
    /// </summary>
    private DateTime _pauseStartTime;

    /// <summary>
    /// These events are raised synchronously on whichever thread does the copying. With parallel
    /// copying, handlers can run at the same time on several thread pool threads, so a UI handler
    /// has to marshal to its own thread.
    /// </summary>
    public event EventHandler<FileProgressEventArgs>? FileProgress;
    public event EventHandler<FileResultEventArgs>? FileCopied;
    public event EventHandler<CopyStatistics>? StatisticsUpdated;
    public event EventHandler<LogEventArgs>? LogMessage;

    public bool IsRunning { get; private set; }
    public bool IsPaused => _isPaused;
    /// <summary>
    /// Serves both as the mutual-exclusion lock for the pause state and as the Monitor object that
    /// WaitIfPausedAsync waits on and Resume pulses.
    /// </summary>
    private readonly object _pauseLock = new();
    /// <summary>
    /// Guards the Statistics counters and the FileResults list when several files are copied at
    /// once through Parallel.ForEachAsync.
    /// </summary>
    private readonly object _statsLock = new();
    /// <summary>
    /// Holds only pauses that have finished. A pause still in progress is added on Resume, so
    /// time-based figures computed during a pause still include it.
    /// </summary>
    private TimeSpan _totalPauseTime = TimeSpan.Zero;

    public CopyStatistics Statistics { get; private set; } = new();
    /// <summary>
    /// The run clears this same list instance at each start, so results from an earlier run are
    /// gone once a new run begins.
    /// </summary>
    public List<FileResult> FileResults { get; } = new();

    public RobustFileCopier(CopySettings settings)
    {
        _settings = settings;
        // One limiter for the whole run, so files copied in parallel share the cap.
        _bandwidthLimiter = new BandwidthLimiter(settings.LimitBandwidth ? settings.MaxBandwidthBytesPerSecond : 0);
    }

    /// <summary>
    /// Kopiert Dateien/Ordner mit voller Fehlerbehandlung
    /// </summary>
    public async Task<CopyStatistics> CopyAsync(string source, string destination, CancellationToken cancellationToken = default)
    {
        // The linked source lets both the caller's token and Cancel stop the run. The copy code
        // below uses only _cts.Token.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        IsRunning = true;
        _isPaused = false;
        _totalPauseTime = TimeSpan.Zero;
        FileResults.Clear();
        // A new Statistics object per run. Handlers that kept the previous instance from
        // StatisticsUpdated no longer see updates to it.
        Statistics = new CopyStatistics { StartTime = DateTime.Now };

        try
        {
            var dryRunInfo = _settings.DryRun ? " [VORSCHAU]" : "";
            Log($"Starte Kopiervorgang{dryRunInfo}: {source} -> {destination}");

            // In single-file mode the destination is taken as the target file path. No scan or
            // exclusion filter runs, so the file is copied even if the filters would exclude it in
            // a folder copy.
            if (File.Exists(source))
            {
                Statistics.TotalFiles = 1;
                Statistics.TotalBytes = new FileInfo(source).Length;
                await CopyFileRobustAsync(source, destination, _cts.Token);
            }
            else if (Directory.Exists(source))
            {
                // The scan fills TotalFiles and TotalBytes before any copying starts. That gives
                // progress a denominator, and because nothing else is running yet, its unlocked
                // counter updates cannot race with copy threads.
                await ScanDirectoryAsync(source);
                Log($"Gefunden: {Statistics.TotalFiles} Dateien, {CopyStatistics.FormatBytes(Statistics.TotalBytes)}");
                await CopyDirectoryAsync(source, destination, _cts.Token);
            }
            else
            {
                throw new FileNotFoundException("Quelle nicht gefunden", source);
            }

            Statistics.EndTime = DateTime.Now;
            // The logged duration leaves out time spent paused. For example, 10 minutes wall time
            // with 2 minutes paused logs as 00:08:00.
            var elapsed = Statistics.ElapsedTime - _totalPauseTime;
            Log($"Kopiervorgang abgeschlossen in {elapsed:hh\\:mm\\:ss}");
            Log($"Erfolgreich: {Statistics.CopiedFiles}, Übersprungen: {Statistics.SkippedFiles}, Fehler: {Statistics.FailedFiles}, Beschädigt: {Statistics.DamagedFiles}");

            if (_settings.VerifyWithHash)
            {
                Log($"Verifiziert: {FileResults.Count(r => r.Status == FileResultStatus.Verified)}");
            }

            // Neither preview nor dry run writes a log file, because nothing was written to the
            // destination.
            if (_settings.AutoSaveLog && !_settings.DryRun)
            {
                await SaveLogAsync(destination);
            }

            return Statistics;
        }
        finally
        {
            // Runs on success, failure and cancellation alike. Exceptions such as the
            // missing-source error or an OperationCanceledException still reach the caller.
            IsRunning = false;
        }
    }

    /// <summary>
    /// Synchronisiert Quelle mit Ziel (überschreibt nur bei Änderung)
    /// </summary>
    public async Task<CopyStatistics> SyncAsync(string source, string destination, CancellationToken cancellationToken = default)
    {
        // SyncAsync resets the same per-run state as CopyAsync, so the two must not run at the
        // same time on one instance.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        IsRunning = true;
        _isPaused = false;
        _totalPauseTime = TimeSpan.Zero;
        FileResults.Clear();
        Statistics = new CopyStatistics { StartTime = DateTime.Now };

        try
        {
            var dryRunInfo = _settings.SyncDryRun ? " [VORSCHAU]" : "";
            Log($"Starte Synchronisation{dryRunInfo}: {source} -> {destination}");

            if (!Directory.Exists(source))
            {
                throw new DirectoryNotFoundException("Quellverzeichnis nicht gefunden: " + source);
            }

            // In a sync dry run the destination is not created. If it is missing, every source
            // file then shows up as "Neu" in the analysis, because File.Exists finds nothing
            // there.
            if (!_settings.SyncDryRun && !Directory.Exists(destination))
            {
                Directory.CreateDirectory(destination);
                Log("Zielverzeichnis erstellt: " + destination);
            }

            Log("Analysiere Unterschiede...");

            // Analyze files to sync
            var filesToSync = await FindFilesToSyncAsync(source, destination);
            // Here the totals cover only the files that need syncing, not every file in the
            // source. Progress is therefore measured against the changed set.
            Statistics.TotalFiles = filesToSync.Count;
            Statistics.TotalBytes = filesToSync.Sum(f => f.Size);

            Log($"Zu synchronisieren: {filesToSync.Count} Dateien, {CopyStatistics.FormatBytes(Statistics.TotalBytes)}");

            // Sync files
            foreach (var syncFile in filesToSync)
            {
                // Pause and cancellation are checked between files here; CopyFileRobustAsync
                // checks them again between chunks inside each file.
                await WaitIfPausedAsync(_cts.Token);
                _cts.Token.ThrowIfCancellationRequested();

                await SyncFileAsync(syncFile, _cts.Token);
            }

            // Delete orphans if enabled
            if (_settings.SyncDeleteOrphans)
            {
                // Orphans are removed only after all copies have finished, so a failed copy leaves
                // the rest of the destination untouched until then.
                await DeleteOrphansAsync(source, destination, _cts.Token);
            }

            Statistics.EndTime = DateTime.Now;
            // Unlike the CopyAsync summary, this duration does not subtract _totalPauseTime.
            Log($"Synchronisation abgeschlossen in {Statistics.ElapsedTime:hh\\:mm\\:ss}");
            Log($"Synchronisiert: {Statistics.CopiedFiles}, Übersprungen: {Statistics.SkippedFiles}, Fehler: {Statistics.FailedFiles}");

            if (_settings.AutoSaveLog && !_settings.SyncDryRun)
            {
                await SaveLogAsync(destination);
            }

            return Statistics;
        }
        finally
        {
            IsRunning = false;
        }
    }

    /// <summary>
    /// Vorschau ohne tatsächliches Kopieren
    /// </summary>
    public async Task<CopyStatistics> PreviewAsync(string source, string destination, CancellationToken cancellationToken = default)
    {
        // The flag is changed on the shared settings object and restored in the finally block, so
        // it is reset even when CopyAsync throws or is cancelled.
        var originalDryRun = _settings.DryRun;
        _settings.DryRun = true;

        try
        {
            return await CopyAsync(source, destination, cancellationToken);
        }
        finally
        {
            _settings.DryRun = originalDryRun;
        }
    }

    /// <summary>
    /// Writes a plain-text summary and one entry per file result. Any failure is logged as a
    /// warning and swallowed, so a log-writing problem never fails an otherwise finished copy or
    /// sync.
    /// </summary>
    private async Task SaveLogAsync(string destination)
    {
        try
        {
            // With no LogDirectory configured, the log goes into the destination folder of the
            // run.
            var logDir = string.IsNullOrEmpty(_settings.LogDirectory)
                ? destination
                : _settings.LogDirectory;

            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }

            // The timestamp has second resolution. A second log written within the same second
            // uses the same name, and WriteAllLinesAsync overwrites that file.
            var logFile = Path.Combine(logDir, $"cynotia-FileCopy-Log-{DateTime.Now:yyyy-MM-dd-HHmmss}.txt");

            var lines = new List<string>
            {
                "═══════════════════════════════════════════════════════════════",
                "                    cynotia File Copy - Log",
                "═══════════════════════════════════════════════════════════════",
                $"Datum: {Statistics.StartTime:dd.MM.yyyy HH:mm:ss}",
                $"Dauer: {Statistics.ElapsedTime:hh\\:mm\\:ss}",
                "",
                "───────────────────────────────────────────────────────────────",
                "                       STATISTIK",
                "───────────────────────────────────────────────────────────────",
                $"Gesamt:       {Statistics.TotalFiles} Dateien ({CopyStatistics.FormatBytes(Statistics.TotalBytes)})",
                $"Kopiert:      {Statistics.CopiedFiles} Dateien ({CopyStatistics.FormatBytes(Statistics.CopiedBytes)})",
                $"Übersprungen: {Statistics.SkippedFiles} Dateien",
                $"Fehler:       {Statistics.FailedFiles} Dateien",
                $"Beschädigt:   {Statistics.DamagedFiles} Dateien",
                "",
                "───────────────────────────────────────────────────────────────",
                "                       DATEIEN",
                "───────────────────────────────────────────────────────────────"
            };

            foreach (var result in FileResults)
            {
                // Any status not listed here, including values that might be added later, is
                // printed as "?".
                var status = result.Status switch
                {
                    FileResultStatus.Success => "OK",
                    FileResultStatus.Verified => "OK (verifiziert)",
                    FileResultStatus.Skipped => "Übersprungen",
                    FileResultStatus.Failed => "FEHLER",
                    FileResultStatus.PartialSuccess => "Teilweise",
                    FileResultStatus.VerificationFailed => "Hash-Fehler",
                    _ => "?"
                };
                lines.Add($"[{status}] {result.SourcePath}");
                if (!string.IsNullOrEmpty(result.ErrorMessage))
                {
                    // The error message sits on its own indented line under the file entry, so
                    // each file starts a new "[status] path" line.
                    lines.Add($"        → {result.ErrorMessage}");
                }
            }

            await File.WriteAllLinesAsync(logFile, lines);
            Log("Log gespeichert: " + logFile);
        }
        catch (Exception ex)
        {
            Log("Fehler beim Speichern des Logs: " + ex.Message, LogLevel.Warning);
        }
    }

    /// <summary>
    /// Findet Dateien die synchronisiert werden müssen
    /// </summary>
    private async Task<List<SyncFileInfo>> FindFilesToSyncAsync(string source, string destination)
    {
        // The list is filled only inside the Task.Run delegate and returned after it finishes, so
        // no lock is needed. The enumeration itself runs on a pool thread so the caller is not
        // blocked.
        var result = new List<SyncFileInfo>();

        await Task.Run(() =>
        {
            var searchOption = _settings.IncludeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            foreach (var sourceFile in Directory.EnumerateFiles(source, "*", searchOption))
            {
                try
                {
                    // The relative path mirrors the source layout into the destination. For
                    // example, source\docs\a.txt maps to destination\docs\a.txt.
                    var relativePath = Path.GetRelativePath(source, sourceFile);
                    var destFile = Path.Combine(destination, relativePath);

                    var fileInfo = new FileInfo(sourceFile);

                    // Filter checks
                    if (_settings.ShouldExclude(fileInfo.Name, fileInfo.Length))
                        continue;

                    // Check folder exclusion
                    var directory = Path.GetDirectoryName(relativePath);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        // Each folder segment of the relative path is tested on its own. For
                        // "src\obj\x.dll" the directory "src\obj" splits into "src" and "obj", and
                        // an exclusion on either one drops the file.
                        var parts = directory.Split(Path.DirectorySeparatorChar);
                        if (parts.Any(p => _settings.ShouldExcludeFolder(p)))
                            continue;
                    }

                    // Time filter
                    if (_settings.SyncUseTimeFilter && fileInfo.LastWriteTime < _settings.SyncAfterDate)
                        continue;

                    // Check if needs syncing
                    bool needsSync = false;
                    string reason = "";

                    // A missing destination always triggers a sync, whatever SyncOnlyNewer and
                    // SyncCompareSize say. Files older than SyncAfterDate have already been
                    // dropped above, even when their destination is missing.
                    if (!File.Exists(destFile))
                    {
                        needsSync = true;
                        reason = "Neu";
                    }
                    else
                    {
                        var destInfo = new FileInfo(destFile);

                        // The newer-time test runs first, so a file that is both newer and a
                        // different size gets the reason "Neuer". Equal timestamps do not count as
                        // newer. If both flags are off, an existing destination file is never
                        // queued.
                        if (_settings.SyncOnlyNewer && fileInfo.LastWriteTime > destInfo.LastWriteTime)
                        {
                            needsSync = true;
                            reason = "Neuer";
                        }
                        else if (_settings.SyncCompareSize && fileInfo.Length != destInfo.Length)
                        {
                            needsSync = true;
                            reason = "Größe unterschiedlich";
                        }
                    }

                    if (needsSync)
                    {
                        result.Add(new SyncFileInfo
                        {
                            SourcePath = sourceFile,
                            DestinationPath = destFile,
                            Size = fileInfo.Length,
                            Reason = reason
                        });
                    }
                }
                catch (Exception ex)
                {
                    // A file that fails during analysis is logged and left out of the list. The
                    // rest of the enumeration continues.
                    Log($"Fehler beim Analysieren: {sourceFile} - {ex.Message}", LogLevel.Warning);
                }
            }
        });

        return result;
    }

    /// <summary>
    /// Holds one planned sync action: where to copy from and to, the source size for the totals,
    /// and the reason text shown in the log.
    /// </summary>
    private class SyncFileInfo
    {
        public string SourcePath { get; set; } = string.Empty;
        public string DestinationPath { get; set; } = string.Empty;
        public long Size { get; set; }
        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>
    /// Copies one file from the sync list. A successful real copy records its own result inside
    /// CopyFileRobustAsync. Dry runs and failures are recorded here instead.
    /// </summary>
    private async Task SyncFileAsync(SyncFileInfo syncFile, CancellationToken ct)
    {
        var result = new FileResult
        {
            SourcePath = syncFile.SourcePath,
            DestinationPath = syncFile.DestinationPath,
            FileSize = syncFile.Size
        };
        // Counter snapshot used below to tell whether CopyFileRobustAsync already counted this
        // failure before rethrowing it.
        var failedBefore = Statistics.FailedFiles;

        try
        {
            // In a sync dry run, each planned copy is counted as skipped, together with its bytes,
            // and nothing is touched on disk.
            if (_settings.SyncDryRun)
            {
                Log($"[VORSCHAU] Würde kopieren ({syncFile.Reason}): {syncFile.SourcePath}");
                result.Status = FileResultStatus.Skipped;
                Statistics.SkippedFiles++;
                Statistics.SkippedBytes += syncFile.Size;
            }
            else
            {
                Log($"Synchronisiere ({syncFile.Reason}): {Path.GetFileName(syncFile.SourcePath)}");

                // Ensure directory exists
                var dir = Path.GetDirectoryName(syncFile.DestinationPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Copy the file (records its own result); the analysis already chose to replace it
                await CopyFileRobustAsync(syncFile.SourcePath, syncFile.DestinationPath, ct, overwrite: true);
                // Returning here skips the FileResults.Add below. Otherwise a successful copy
                // would appear twice in the results, the events and the saved log.
                return;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Reached when the directory cannot be created, or when CopyFileRobustAsync rethrows
            // because SkipDamagedFiles is off. In the rethrow case that method counted the failure
            // but added no result, so this entry is the only one for the file. Cancellation
            // bypasses this catch and ends SyncAsync.
            result.Status = FileResultStatus.Failed;
            result.ErrorMessage = ex.Message;
            // A failure that CopyFileRobustAsync rethrows is already counted there.
            if (Statistics.FailedFiles == failedBefore)
            {
                Statistics.FailedFiles++;
                Statistics.FailedBytes += syncFile.Size;
            }
            Log($"Fehler: {syncFile.SourcePath} - {ex.Message}", LogLevel.Error);
        }

        // Only the dry-run and failure paths get here, so each file from the sync list yields
        // exactly one result entry.
        FileResults.Add(result);
        OnFileCopied(result);
        OnStatisticsUpdated();
    }

    /// <summary>
    /// Deletes destination files that have no counterpart at the same relative path under source,
    /// then removes directories that became empty. In a sync dry run it only logs what it would
    /// delete.
    /// </summary>
    private async Task DeleteOrphansAsync(string source, string destination, CancellationToken ct)
    {
        Log("Suche verwaiste Dateien im Ziel...");
        int orphansDeleted = 0;

        await Task.Run(() =>
        {
            var searchOption = _settings.IncludeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            foreach (var destFile in Directory.EnumerateFiles(destination, "*", searchOption))
            {
                // Cancellation is checked per file. The exception surfaces out of Task.Run and
                // through SyncAsync to the caller.
                ct.ThrowIfCancellationRequested();

                var relativePath = Path.GetRelativePath(destination, destFile);
                var sourceFile = Path.Combine(source, relativePath);

                // The destination path is mapped back by its relative path. For example,
                // dest\a\b.txt is checked against source\a\b.txt. Exclusion filters are not
                // applied here, so an excluded source file does not protect its copy.
                if (!File.Exists(sourceFile))
                {
                    if (_settings.SyncDryRun)
                    {
                        Log($"[VORSCHAU] Würde löschen: {destFile}");
                    }
                    else
                    {
                        try
                        {
                            File.Delete(destFile);
                            Log($"Gelöscht (Orphan): {destFile}");
                            // This counter is captured by the lambda and only read after the
                            // awaited Task.Run finishes, so no lock is needed.
                            orphansDeleted++;
                        }
                        catch (Exception ex)
                        {
                            Log($"Fehler beim Löschen: {destFile} - {ex.Message}", LogLevel.Error);
                        }
                    }
                }
            }

            // Clean empty directories
            if (!_settings.SyncDryRun)
            {
                // A child path is always longer than its parent, so sorting by length handles
                // dest\a\b before dest\a. A parent emptied by removing its last child can then be
                // removed in the same pass. This runs over all subfolders even when
                // IncludeSubfolders is off, and never removes the destination root itself.
                var dirs = Directory.EnumerateDirectories(destination, "*", SearchOption.AllDirectories)
                    .OrderByDescending(d => d.Length); // Delete deepest first

                foreach (var dir in dirs)
                {
                    try
                    {
                        // A directory counts as empty only when it has no files and no subfolders.
                        // Any error, such as a folder still in use, is ignored and that folder is
                        // left in place.
                        if (!Directory.EnumerateFileSystemEntries(dir).Any())
                        {
                            Directory.Delete(dir);
                            Log($"Leeres Verzeichnis gelöscht: {dir}");
                        }
                    }
                    catch { }
                }
            }
        });

        if (orphansDeleted > 0)
        {
            Log($"{orphansDeleted} verwaiste Dateien gelöscht");
        }
    }

    /// <summary>
    /// Calling Pause again while already paused does nothing, so the start time of the first call
    /// is kept.
    /// </summary>
    public void Pause()
    {
        lock (_pauseLock)
        {
            if (!_isPaused)
            {
                _isPaused = true;
                _pauseStartTime = DateTime.Now;
                Log("Kopiervorgang pausiert");
            }
        }
    }

    public void Resume()
    {
        lock (_pauseLock)
        {
            if (_isPaused)
            {
                // Adds the length of the pause just ended. For example, a pause from 12:00:00 to
                // 12:00:12 adds 12 seconds to the time subtracted from elapsed figures.
                _totalPauseTime += DateTime.Now - _pauseStartTime;
                _isPaused = false;
                // Wakes every copy loop blocked in WaitIfPausedAsync at once, instead of letting
                // each wait out its 100 ms timeout.
                Monitor.PulseAll(_pauseLock);
                Log("Kopiervorgang fortgesetzt");
            }
        }
    }

    public void Cancel()
    {
        // Cancelling comes before Resume, so loops woken from a pause see the cancellation right
        // away and stop instead of copying another chunk. Before any run has started, _cts is null
        // and only Resume and the log line take effect.
        _cts?.Cancel();
        Resume();
        Log("Kopiervorgang abgebrochen");
    }

    /// <summary>
    /// Runs the recursive scan on a pool thread. An unexpected error is logged, and the copy
    /// continues with whatever totals were counted up to that point.
    /// </summary>
    private async Task ScanDirectoryAsync(string path)
    {
        await Task.Run(() =>
        {
            try
            {
                ScanDirectoryRecursive(path);
            }
            catch (Exception ex)
            {
                Log($"Fehler beim Scannen: {ex.Message}", LogLevel.Error);
            }
        });
    }

    /// <summary>
    /// Counts the files and bytes that the copy will attempt, using the same file and folder
    /// filters as CopyDirectoryAsync, so the totals line up with the later work.
    /// </summary>
    private void ScanDirectoryRecursive(string path)
    {
        try
        {
            // Count matching files and bytes
            foreach (var file in Directory.EnumerateFiles(path))
            {
                try
                {
                    var info = new FileInfo(file);
                    // Excluded files are left out of the totals here. CopyDirectoryAsync counts
                    // them as skipped when it reaches them.
                    if (_settings.ShouldExclude(info.Name, info.Length))
                        continue;

                    Statistics.TotalFiles++;
                    Statistics.TotalBytes += info.Length;
                }
                catch
                {
                    // Can't access file info, count anyway
                    Statistics.TotalFiles++;
                }
            }

            // Scan subdirectories
            if (_settings.IncludeSubfolders)
            {
                foreach (var dir in Directory.EnumerateDirectories(path))
                {
                    var dirName = Path.GetFileName(dir);
                    // A folder is excluded by its own name only, matching how CopyDirectoryAsync
                    // decides which subfolders to enter.
                    if (!_settings.ShouldExcludeFolder(dirName))
                    {
                        ScanDirectoryRecursive(dir);
                    }
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            // The catch covers this folder's call only. A denied folder stops its own scan and
            // those of its subfolders, while the parent goes on with the next sibling.
            Log($"Zugriff verweigert: {path}", LogLevel.Warning);
        }
        catch (Exception ex)
        {
            Log($"Fehler beim Scannen von {path}: {ex.Message}", LogLevel.Warning);
        }
    }

    /// <summary>
    /// Copies the files of one folder, in parallel or one by one, then recurses into the subfolders
    /// one at a time. Subfolders are copied only after all files of the current folder are done.
    /// </summary>
    private async Task CopyDirectoryAsync(string source, string destination, CancellationToken ct)
    {
        if (!_settings.DryRun && !Directory.Exists(destination))
        {
            Directory.CreateDirectory(destination);
        }

        // Copy files; a folder that cannot be read is skipped, hidden and system files are copied
        var readable = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 };
        // The list is built up front so the file count can decide between the parallel and
        // sequential paths.
        var files = Directory.EnumerateFiles(source, "*", readable).ToList();

        // Parallel mode works within a single folder only. A folder with just one file takes the
        // sequential path even when ParallelFileCount is higher.
        if (_settings.ParallelFileCount > 1 && files.Count > 1)
        {
            // Parallel copying
            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = _settings.ParallelFileCount,
                CancellationToken = ct
            };

            // Passing the token through ParallelOptions makes cancellation stop new files from
            // starting. A cancellation thrown inside the body also ends the whole loop.
            await Parallel.ForEachAsync(files, options, async (sourceFile, token) =>
            {
                await WaitIfPausedAsync(token);

                var fileName = Path.GetFileName(sourceFile);
                // Only the file name is used, because the enumeration is non-recursive; subfolders
                // are reached through the recursion below.
                var destFile = Path.Combine(destination, fileName);

                try
                {
                    var info = new FileInfo(sourceFile);
                    if (_settings.ShouldExclude(info.Name, info.Length))
                    {
                        // Several file tasks may update the shared counters at once, so these
                        // updates take the lock.
                        lock (_statsLock)
                        {
                            Statistics.SkippedFiles++;
                            Statistics.SkippedBytes += info.Length;
                        }
                        return;
                    }

                    await CopyFileRobustAsync(sourceFile, destFile, token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown to end the loop. Other errors, including those
                    // CopyFileRobustAsync rethrows when SkipDamagedFiles is off, are only logged,
                    // so the remaining files still get copied.
                    throw;
                }
                catch (Exception ex)
                {
                    Log($"Fehler: {sourceFile} - {ex.Message}", LogLevel.Error);
                }
            });
        }
        else
        {
            // Sequential copying
            foreach (var sourceFile in files)
            {
                // Between files the sequential path checks pause first, then cancellation, so a
                // cancel issued during a pause ends the loop before the next file.
                await WaitIfPausedAsync(ct);
                ct.ThrowIfCancellationRequested();

                var fileName = Path.GetFileName(sourceFile);
                var destFile = Path.Combine(destination, fileName);

                try
                {
                    var info = new FileInfo(sourceFile);
                    if (_settings.ShouldExclude(info.Name, info.Length))
                    {
                        // Only one file is handled at a time on this path, so these counters are
                        // updated without _statsLock.
                        Statistics.SkippedFiles++;
                        Statistics.SkippedBytes += info.Length;
                        if (_settings.VerboseLogging)
                        {
                            Log($"Übersprungen (Filter): {sourceFile}");
                        }
                        continue;
                    }

                    await CopyFileRobustAsync(sourceFile, destFile, ct);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // A failure of one file is logged and the loop moves on, just like the
                    // parallel path.
                    Log($"Fehler: {sourceFile} - {ex.Message}", LogLevel.Error);
                }
            }
        }

        // Copy subdirectories
        if (_settings.IncludeSubfolders)
        {
            // Inaccessible subfolders are skipped by the same enumeration options, instead of
            // throwing.
            foreach (var sourceDir in Directory.EnumerateDirectories(source, "*", readable))
            {
                ct.ThrowIfCancellationRequested();

                var dirName = Path.GetFileName(sourceDir);
                if (_settings.ShouldExcludeFolder(dirName))
                {
                    if (_settings.VerboseLogging)
                    {
                        Log($"Ordner übersprungen (Filter): {sourceDir}");
                    }
                    continue;
                }

                var destDir = Path.Combine(destination, dirName);
                // Awaiting each subfolder in turn keeps the recursion depth-first, with at most
                // one folder's parallel loop active at any time.
                await CopyDirectoryAsync(sourceDir, destDir, ct);
            }
        }
    }

    /// <summary>
    /// Copies one file and records exactly one FileResult for it, except when it rethrows a
    /// failure. The overwrite flag, set by SyncFileAsync, bypasses the exists, OverwriteExisting
    /// and OnlyNewerFiles checks.
    /// </summary>
    private async Task CopyFileRobustAsync(string source, string destination, CancellationToken ct, bool overwrite = false)
    {
        // The length read here serves as the expected size in the copy loops and the totals.
        // Changes to the source after this point are not reflected.
        var fileInfo = new FileInfo(source);
        var result = new FileResult
        {
            SourcePath = source,
            DestinationPath = destination,
            FileSize = fileInfo.Length
        };

        try
        {
            // Dry-run mode - nur Vorschau
            if (_settings.DryRun)
            {
                Log($"[VORSCHAU] Würde kopieren: {source}");
                // In dry-run mode each file that would be copied counts as skipped, so a preview
                // reports its would-copy volume under SkippedBytes.
                result.Status = FileResultStatus.Skipped; // Markiert als "übersprungen" in der Vorschau
                lock (_statsLock)
                {
                    Statistics.SkippedFiles++;
                    Statistics.SkippedBytes += fileInfo.Length;
                    FileResults.Add(result);
                }
                OnFileCopied(result);
                OnStatisticsUpdated();
                return;
            }

            // Ensure destination directory exists
            var destDir = Path.GetDirectoryName(destination);
            // Creates any missing parent folders, which matters for the single-file and sync paths
            // where no folder walk created them first.
            if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            // Check if should copy
            if (!overwrite && File.Exists(destination))
            {
                // With OverwriteExisting off, any existing target is left alone, whatever its age
                // or size.
                if (!_settings.OverwriteExisting)
                {
                    result.Status = FileResultStatus.Skipped;
                    if (_settings.VerboseLogging)
                    {
                        Log($"Übersprungen (existiert): {source}");
                    }
                    lock (_statsLock)
                    {
                        Statistics.SkippedFiles++;
                        Statistics.SkippedBytes += fileInfo.Length;
                        FileResults.Add(result);
                    }
                    OnFileCopied(result);
                    OnStatisticsUpdated();
                    return;
                }

                if (_settings.OnlyNewerFiles)
                {
                    var destInfo = new FileInfo(destination);
                    // A source that is older than or exactly as old as the target is skipped. For
                    // example, equal write times of 10:00 on both sides leave the target
                    // untouched.
                    if (fileInfo.LastWriteTime <= destInfo.LastWriteTime)
                    {
                        result.Status = FileResultStatus.Skipped;
                        if (_settings.VerboseLogging)
                        {
                            Log($"Übersprungen (nicht neuer): {source}");
                        }
                        lock (_statsLock)
                        {
                            Statistics.SkippedFiles++;
                            Statistics.SkippedBytes += fileInfo.Length;
                            FileResults.Add(result);
                        }
                        OnFileCopied(result);
                        OnStatisticsUpdated();
                        return;
                    }
                }
            }

            // Try VSS if enabled and file is locked
            string actualSource = source;
            if (_settings.UseVSS)
            {
                var vssPath = await TryGetVSSPathAsync(source);
                // When no alternate path is returned, the copy reads straight from the original
                // source file.
                actualSource = vssPath ?? source;
            }

            if (_settings.VerboseLogging)
            {
                Log($"Kopiere: {Path.GetFileName(source)} ({CopyStatistics.FormatBytes(fileInfo.Length)})");
            }

            // Copy with or without retry (or delta sync)
            long bytesCopied;
            long bytesLost;

            // Delta sync is used only when a target already exists and RobustMode is off.
            // RobustMode always takes the block-retry path, even for existing targets.
            if (_settings.UseDeltaSync && File.Exists(destination) && !_settings.RobustMode)
            {
                // Delta sync - only copy changed blocks
                var deltaSyncService = new DeltaSyncService();
                // The KB setting becomes bytes here. For example, 64 gives 65536-byte blocks.
                var deltaResult = await deltaSyncService.SyncFileAsync(
                    actualSource, destination,
                    _settings.DeltaSyncBlockSizeKB * 1024,
                    ct);

                bytesCopied = deltaResult.BytesCopied;
                bytesLost = 0;

                if (_settings.VerboseLogging && deltaResult.BlocksSkipped > 0)
                {
                    Log($"Delta-Sync: {Path.GetFileName(source)} - {deltaResult.BlocksCopied} Blöcke kopiert, {deltaResult.BlocksSkipped} übersprungen");
                }
            }
            else if (_settings.RobustMode)
            {
                (bytesCopied, bytesLost, _) = await CopyWithRetryAsync(actualSource, destination, fileInfo.Length, ct);
            }
            else
            {
                (bytesCopied, bytesLost, _) = await CopyFastAsync(actualSource, destination, fileInfo.Length, ct);
            }

            result.BytesCopied = bytesCopied;
            result.BytesLost = bytesLost;

            // A file with any zero-filled gap counts as damaged, not as copied. Its readable bytes
            // go into RecoveredBytes instead of CopiedBytes.
            if (bytesLost > 0)
            {
                result.Status = FileResultStatus.PartialSuccess;
                lock (_statsLock)
                {
                    Statistics.DamagedFiles++;
                    Statistics.RecoveredBytes += bytesCopied;
                }
                Log($"Teilweise kopiert: {source} ({CopyStatistics.FormatBytes(bytesLost)} verloren)", LogLevel.Warning);
            }
            else
            {
                result.Status = FileResultStatus.Success;
                lock (_statsLock)
                {
                    Statistics.CopiedFiles++;
                    Statistics.CopiedBytes += bytesCopied;
                }
            }

            // Copy attributes if enabled
            if (_settings.CopyAttributes)
            {
                try
                {
                    // Failures while copying times or attributes are ignored, so the file keeps
                    // its Success or PartialSuccess status.
                    File.SetCreationTime(destination, fileInfo.CreationTime);
                    File.SetLastWriteTime(destination, fileInfo.LastWriteTime);
                    File.SetAttributes(destination, fileInfo.Attributes);
                }
                catch { }
            }

            // Verify with hash if enabled
            if (_settings.VerifyWithHash && bytesLost == 0)
            {
                // Hashing runs only on complete copies, because a zero-filled gap could never
                // match the source. The source is read again here, which for a large file roughly
                // doubles its read cost.
                result.SourceHash = await ComputeHashAsync(actualSource, ct);
                result.DestinationHash = await ComputeHashAsync(destination, ct);

                if (result.HashMatch)
                {
                    // Verified replaces Success. The file has already been counted in CopiedFiles,
                    // and a VerificationFailed file stays counted there as well.
                    result.Status = FileResultStatus.Verified;
                    if (_settings.VerboseLogging)
                    {
                        Log($"Verifiziert: {Path.GetFileName(source)}");
                    }
                }
                else
                {
                    result.Status = FileResultStatus.VerificationFailed;
                    Log($"Hash-Mismatch: {source}", LogLevel.Warning);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every failure also increments ReadErrors, whether it came from reading, writing or
            // creating folders.
            result.Status = FileResultStatus.Failed;
            result.ErrorMessage = ex.Message;
            lock (_statsLock)
            {
                Statistics.FailedFiles++;
                Statistics.FailedBytes += result.FileSize;
                Statistics.ReadErrors++;
            }
            Log($"Fehler: {source} - {ex.Message}", LogLevel.Error);

            if (!_settings.SkipDamagedFiles)
            {
                // The rethrow leaves before the FileResults.Add below. The caller must record the
                // result itself, as SyncFileAsync does, or just log it, as CopyDirectoryAsync
                // does.
                throw;
            }
        }

        lock (_statsLock)
        {
            // The add happens under the lock because parallel file tasks share this list.
            FileResults.Add(result);
        }
        OnFileCopied(result);
        OnStatisticsUpdated();
    }

    /// <summary>
    /// Opening with FileShare.None succeeds only when no other handle has the file open. In that
    /// case null comes back right away. If it fails with IOException, the file counts as locked,
    /// the two warnings are logged, and null is returned as well, so every outcome leaves the
    /// caller reading the original path.
    /// </summary>
    private Task<string?> TryGetVSSPathAsync(string filePath)
    {
        try
        {
            try
            {
                // Quick test if file is locked
                using var test = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
                return Task.FromResult<string?>(null); // Not locked
            }
            catch (IOException)
            {
            }

            // A path with no root, such as a bare relative name, returns before the warnings are
            // logged.
            if (string.IsNullOrEmpty(Path.GetPathRoot(filePath)))
            {
                return Task.FromResult<string?>(null);
            }

            Log($"Versuche VSS für gesperrte Datei: {filePath}", LogLevel.Warning);
            Log("VSS nicht verfügbar - überspringe gesperrte Datei", LogLevel.Warning);

            return Task.FromResult<string?>(null);
        }
        catch
        {
            return Task.FromResult<string?>(null);
        }
    }

    private async Task<(long copied, long lost, int errors)> CopyFastAsync(
        string source, string destination, long fileSize, CancellationToken ct)
    {
        // The 1 MB buffer also serves as the FileStream internal buffer size, so each ReadAsync
        // pulls a large chunk straight from disk.
        const int bufferSize = 1024 * 1024; // 1MB for speed
        var buffer = new byte[bufferSize];
        long bytesCopied = 0;
        var lastProgressUpdate = DateTime.MinValue;

        await using var sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize, FileOptions.SequentialScan);
        // FileMode.Create truncates an existing target, so a shorter new source leaves no stale
        // tail bytes behind.
        await using var destStream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize, FileOptions.SequentialScan);

        int bytesRead;
        // This loop runs until ReadAsync returns 0, so the copy follows the file's actual length
        // and not the fileSize argument, which is used only for progress.
        while ((bytesRead = await sourceStream.ReadAsync(buffer, ct)) > 0)
        {
            // Pause and cancellation are checked after each read and before its write, so a cancel
            // leaves the target truncated at a chunk boundary.
            await WaitIfPausedAsync(ct);
            ct.ThrowIfCancellationRequested();

            await destStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
            bytesCopied += bytesRead;

            // Throttling happens after the write and is sized to the bytes actually read, so the
            // shared limiter paces all parallel copies together.
            await _bandwidthLimiter.ThrottleAsync(bytesRead, ct);

            // Progress is reported at most every 100 ms. Because lastProgressUpdate starts at
            // MinValue, the first chunk always reports at once.
            if ((DateTime.Now - lastProgressUpdate).TotalMilliseconds >= 100)
            {
                UpdateStatistics(bytesCopied, source, destination, fileSize);
                lastProgressUpdate = DateTime.Now;
            }
        }

        return (bytesCopied, 0, 0);
    }

    private async Task<(long copied, long lost, int errors)> CopyWithRetryAsync(
        string source, string destination, long fileSize, CancellationToken ct)
    {
        // Both the block size and the retry count come from the settings. Each block is read,
        // retried or zero-filled on its own.
        var blockSize = _settings.CalculatedBlockSize;
        var maxRetries = _settings.CalculatedRetries;

        long bytesCopied = 0;
        long bytesLost = 0;
        int totalErrors = 0;

        await using var sourceStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, blockSize, FileOptions.SequentialScan);
        await using var destStream = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, blockSize, FileOptions.SequentialScan);

        var buffer = new byte[blockSize];
        // A never-written buffer that is all zeros. It stands in for blocks that could not be
        // read, so the target keeps the source's length and offsets.
        var zeroBuffer = new byte[blockSize]; // Für fehlende Blöcke

        long position = 0;
        var lastProgressUpdate = DateTime.MinValue;

        // The loop runs to the size taken at start. If the source has shrunk, reads past its end
        // return 0 and those blocks are zero-filled and counted as lost.
        while (position < fileSize)
        {
            await WaitIfPausedAsync(ct);
            ct.ThrowIfCancellationRequested();

            // The last block is cut to what remains. For example, with 4096-byte blocks and a
            // 10000-byte file, the blocks are 4096, 4096 and 1808 bytes.
            int bytesToRead = (int)Math.Min(blockSize, fileSize - position);
            int bytesRead = 0;
            bool success = false;

            // Versuche den Block zu lesen mit mehreren Retries
            for (int retry = 0; retry < maxRetries && !success; retry++)
            {
                try
                {
                    // Seeking before every attempt makes each retry start at the same offset,
                    // whatever a failed read left behind in the stream position.
                    sourceStream.Position = position;
                    bytesRead = await sourceStream.ReadAsync(buffer.AsMemory(0, bytesToRead), ct);
                    // A read returning 0 bytes throws nothing, so it is retried at once without a
                    // delay. If every attempt returns 0, the block is zero-filled.
                    if (bytesRead > 0)
                    {
                        success = true;
                    }
                }
                catch (IOException)
                {
                    totalErrors++;
                    lock (_statsLock)
                    {
                        Statistics.ReadErrors++;
                    }

                    // The waits grow by 100 ms per attempt and are skipped after the last one. For
                    // example, with 3 retries the delays are 100 ms and 200 ms.
                    if (retry < maxRetries - 1)
                    {
                        // Linear backoff
                        await Task.Delay(100 * (retry + 1), ct);
                    }
                }
            }

            // Schreibe Daten (echte oder Nullen bei Fehler)
            if (success && bytesRead > 0)
            {
                await destStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                bytesCopied += bytesRead;
            }
            else
            {
                // Bad Sektor - fülle mit Nullen
                await destStream.WriteAsync(zeroBuffer.AsMemory(0, bytesToRead), ct);
                // Lost bytes are counted per block, so a single unreadable sector costs a whole
                // block. Smaller blocks lose less data per bad spot.
                bytesLost += bytesToRead;
            }

            // A short read moves on by the bytes read; the rest of the block is read next.
            position += success ? bytesRead : bytesToRead;

            // The limiter is charged with the size of the planned block, even when a short read
            // moved fewer bytes.
            await _bandwidthLimiter.ThrottleAsync(bytesToRead, ct);

            // Progress update (not every block to reduce overhead)
            if ((DateTime.Now - lastProgressUpdate).TotalMilliseconds >= 100)
            {
                UpdateStatistics(bytesCopied, source, destination, fileSize);
                lastProgressUpdate = DateTime.Now;
            }
        }

        return (bytesCopied, bytesLost, totalErrors);
    }

    private void UpdateStatistics(long currentFileCopied, string source, string destination, long fileSize)
    {
        // Pause time is taken out of the elapsed time, but only pauses already ended count, since
        // _totalPauseTime grows on Resume.
        var elapsed = (DateTime.Now - Statistics.StartTime - _totalPauseTime).TotalSeconds;
        if (elapsed > 0)
        {
            // Overall rate across the run. For example, 50 MB finished plus 10 MB of the current
            // file after 20 s gives 3 MB/s. In parallel mode, other files' bytes in progress are
            // not included.
            Statistics.AverageTransferRate = (Statistics.CopiedBytes + currentFileCopied) / elapsed;
            Statistics.CurrentTransferRate = Statistics.AverageTransferRate; // Simplified
        }

        OnFileProgress(new FileProgressEventArgs
        {
            SourcePath = source,
            DestinationPath = destination,
            BytesCopied = currentFileCopied,
            TotalBytes = fileSize,
            CurrentPosition = currentFileCopied
        });

        OnStatisticsUpdated();
    }

    private async Task<string> ComputeHashAsync(string filePath, CancellationToken ct)
    {
        using HashAlgorithm algorithm = _settings.HashAlgorithm.ToUpperInvariant() switch
        {
            "MD5" => MD5.Create(),
            "SHA512" => SHA512.Create(),
            _ => SHA256.Create()
        };

        // The file is read in full. Source and target are hashed one after the other, each with a
        // new algorithm instance.
        await using var stream = File.OpenRead(filePath);
        var hash = await algorithm.ComputeHashAsync(stream, ct);
        // The result is an uppercase hex string, so the same algorithm always produces directly
        // comparable text for source and target.
        return Convert.ToHexString(hash);
    }

    private async Task WaitIfPausedAsync(CancellationToken ct)
    {
        // The blocking wait runs on a pool thread so the async caller does not block its own
        // thread. If ct is already cancelled, the task is cancelled and awaiting it throws.
        await Task.Run(() =>
        {
            lock (_pauseLock)
            {
                while (_isPaused && !ct.IsCancellationRequested)
                {
                    // The 100 ms timeout lets the loop notice cancellation even when no Resume
                    // pulse arrives. Cancel also calls Resume, which wakes waiters at once.
                    Monitor.Wait(_pauseLock, 100);
                }
            }
        }, ct);
    }

    private void Log(string message, LogLevel level = LogLevel.Info)
    {
        // Log messages go out only through this event, and are dropped when no handler is
        // attached.
        LogMessage?.Invoke(this, new LogEventArgs(message, level));
    }

    private void OnFileProgress(FileProgressEventArgs e)
    {
        FileProgress?.Invoke(this, e);
    }

    private void OnFileCopied(FileResult result)
    {
        FileCopied?.Invoke(this, new FileResultEventArgs(result));
    }

    private void OnStatisticsUpdated()
    {
        // Handlers receive the live Statistics object, which other copy threads may still be
        // changing while the handler reads it.
        StatisticsUpdated?.Invoke(this, Statistics);
    }
}
