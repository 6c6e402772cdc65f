/*
 * Backs the main window of a file copy tool. It turns the bound option properties into a
 * CopySettings object and hands it, with a job's source and destination, to RobustFileCopier. The
 * copier's log, per-file and statistics events are moved onto the UI thread into the observable
 * collections and status texts the view binds to. Jobs and option values come from JobStorage in
 * the constructor and go back through SaveAll, which runs after most list changes, after every job
 * run and from a 30-second timer. A one-minute timer starts due scheduled jobs, and _copier and
 * _cts hold the run that PauseResume and Cancel act on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using cynotia.FileCopy.Models;
using cynotia.FileCopy.Services;
using cynotia.FileCopy.Views;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace cynotia.FileCopy.ViewModels
{
    /// <summary>
    /// Main ViewModel for cynotia File Copy application.
    /// Supports: Copy, Sync, Mirror modes with multiple jobs.
    /// </summary>
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Copier of the current run. RunJobAsync and PreviewJobAsync set it, and it is cleared or
        /// restored when they finish, so PauseResume does nothing while it is null. Each new run
        /// replaces it, so Pause and Cancel reach only the copier started last.
        /// </summary>
        private RobustFileCopier? _copier;
        /// <summary>
        /// Token source passed to CopyAsync and SyncAsync. A new one is created for each run, and
        /// Cancel signals it together with the copier.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why both timer
        /// handlers go through the dispatcher before touching jobs or collections.
        /// </summary>
        private readonly System.Timers.Timer _schedulerTimer;
        private readonly System.Timers.Timer _autoSaveTimer;
        /// <summary>
        /// Persisted settings. The constructor loads them into the bound properties, and
        /// SaveSettingsFromProperties copies the properties back before each save. The favourite
        /// and history lists are kept in here directly, next to their observable copies.
        /// </summary>
        private AppSettings _appSettings;
        /// <summary>
        /// Popup of the running job. It is created on the UI thread when ShowProgressPopup is on,
        /// fed from StatisticsUpdated, and detached and nulled in RunJobAsync's finally block.
        /// </summary>
        private ProgressPopup? _progressPopup;

        /// <summary>
        /// The four filter flags choose which FileResults the list shows. The toolkit calls a
        /// change handler only when the value really changes.
        /// </summary>
        [ObservableProperty]
        private bool _filterAll = true;

        /// <summary>
        /// Only a flag turning true refreshes the list. A flag turning false on its own leaves the
        /// shown list as it was until another flag is set.
        /// </summary>
        partial void OnFilterAllChanged(bool value) { if (value) UpdateFilter(); }

        [ObservableProperty]
        private bool _filterErrorsOnly;

        partial void OnFilterErrorsOnlyChanged(bool value) { if (value) UpdateFilter(); }

        [ObservableProperty]
        private bool _filterSkippedOnly;

        partial void OnFilterSkippedOnlyChanged(bool value) { if (value) UpdateFilter(); }

        [ObservableProperty]
        private bool _filterDamagedOnly;

        partial void OnFilterDamagedOnlyChanged(bool value) { if (value) UpdateFilter(); }

        /// <summary>
        /// Lazy LINQ view over FileResults, evaluated anew each time a binding reads it. The flags
        /// are checked in the order errors, skipped, damaged, and the first true one wins; with
        /// none set every result is returned. Errors cover Failed and VerificationFailed, and
        /// damaged means PartialSuccess.
        /// </summary>
        public IEnumerable<FileResult> FilteredFileResults
        {
            get
            {
                if (FilterErrorsOnly)
                    return FileResults.Where(f => f.Status == FileResultStatus.Failed || f.Status == FileResultStatus.VerificationFailed);
                if (FilterSkippedOnly)
                    return FileResults.Where(f => f.Status == FileResultStatus.Skipped);
                if (FilterDamagedOnly)
                    return FileResults.Where(f => f.Status == FileResultStatus.PartialSuccess);
                return FileResults;
            }
        }

        /// <summary>
        /// Count() enumerates the filter again, so each read walks all of FileResults.
        /// </summary>
        public int FilteredFileCount => FilteredFileResults.Count();

        /// <summary>
        /// Adding to or clearing FileResults does not notify these two computed properties. This is
        /// therefore called after filter switches, after each FileCopied result and after ClearLog.
        /// </summary>
        private void UpdateFilter()
        {
            OnPropertyChanged(nameof(FilteredFileResults));
            OnPropertyChanged(nameof(FilteredFileCount));
        }

        /// <summary>
        /// Shows a warning when Install returns false. EnableExplorerIntegration stays true in that
        /// case.
        /// </summary>
        private void InstallExplorerIntegration()
        {
            if (!ExplorerIntegration.Install())
            {
                MessageBox.Show(
                    "Die Explorer-Integration konnte nicht eingerichtet werden.",
                    "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Maps the combo index onto the action, with indexes 1 to 6 in the order listed. Index 4
        /// gives LogOff, and 0 or any other number gives None, which ExecutePostJobActionAsync
        /// treats as nothing to do.
        /// </summary>
        public PostJobAction SelectedPostJobAction => PostJobActionIndex switch
        {
            1 => PostJobAction.Shutdown,
            2 => PostJobAction.Hibernate,
            3 => PostJobAction.Sleep,
            4 => PostJobAction.LogOff,
            5 => PostJobAction.LockWorkstation,
            6 => PostJobAction.RunProgram,
            _ => PostJobAction.None
        };

        /// <summary>
        /// Observable collection of copy jobs.
        /// </summary>
        public ObservableCollection<CopyJob> Jobs { get; } = new();

        /// <summary>
        /// Observable collection of log entries for display in the log view.
        /// </summary>
        public ObservableCollection<LogEntry> LogEntries { get; } = new();

        /// <summary>
        /// Observable collection of file results for the file list.
        /// </summary>
        public ObservableCollection<FileResult> FileResults { get; } = new();

        /// <summary>
        /// The currently selected job.
        /// </summary>
        [ObservableProperty]
        private CopyJob? _selectedJob;

        /// <summary>
        /// Whether any job is currently running.
        /// </summary>
        [ObservableProperty]
        private bool _isAnyJobRunning;

        /// <summary>
        /// Whether the copy operation is paused.
        /// </summary>
        [ObservableProperty]
        private bool _isPaused;

        /// <summary>
        /// Overall progress percentage (0-100).
        /// </summary>
        [ObservableProperty]
        private double _overallProgress;

        /// <summary>
        /// Name of the current file being processed.
        /// </summary>
        [ObservableProperty]
        private string _currentFileName = "";

        /// <summary>
        /// Current status text.
        /// </summary>
        [ObservableProperty]
        private string _currentStatusText = "Bereit";

        /// <summary>
        /// Current transfer rate text.
        /// </summary>
        [ObservableProperty]
        private string _transferRateText = "-- MB/s";

        /// <summary>
        /// Estimated time remaining text.
        /// </summary>
        [ObservableProperty]
        private string _etaText = "--:--:--";

        /// <summary>
        /// Copied bytes text.
        /// </summary>
        [ObservableProperty]
        private string _copiedBytesText = "0 B";

        /// <summary>
        /// Total bytes text.
        /// </summary>
        [ObservableProperty]
        private string _totalBytesText = "0 B";

        // ============================================================
        // Copy/Sync Settings
        // ============================================================

        [ObservableProperty]
        private bool _includeSubfolders = true;

        [ObservableProperty]
        private bool _preserveAttributes = true;

        [ObservableProperty]
        private bool _preserveTimestamps = true;

        /// <summary>
        /// Also drives OnlyNewerFiles in CreateCopySettings: when this is false, the copier gets
        /// OnlyNewerFiles = true.
        /// </summary>
        [ObservableProperty]
        private bool _overwriteExisting;

        [ObservableProperty]
        private bool _copyEmptyDirectories = true;

        [ObservableProperty]
        private bool _skipDamagedFiles;

        [ObservableProperty]
        private bool _undamagedFirst;

        [ObservableProperty]
        private bool _verifyWithHash;

        [ObservableProperty]
        private bool _createLogFile = true;

        /// <summary>
        /// CreateCopySettings cuts this at 25, 50 and 75. The default 50 gives RobustMode on and
        /// RecoveryIntensity 2; 10 gives RobustMode off and intensity 0.
        /// </summary>
        [ObservableProperty]
        private int _recoveryLevel = 50; // 0-100: 0=fastest, 100=most thorough

        /// <summary>
        /// Passed to the copier as RetryCount.
        /// </summary>
        [ObservableProperty]
        private int _maxRetries = 3;

        // ============================================================
        // Sync Settings
        // ============================================================

        [ObservableProperty]
        private bool _syncOnlyNewer = true;

        [ObservableProperty]
        private bool _syncCompareSize = true;

        [ObservableProperty]
        private bool _syncDeleteOrphans;

        [ObservableProperty]
        private bool _syncDryRun;

        [ObservableProperty]
        private bool _syncUseTimeFilter;

        /// <summary>
        /// Evaluated once when the view model is built, so the default is seven days before the
        /// start-up day. It is passed with SyncUseTimeFilter to the copier and is not among the
        /// saved settings.
        /// </summary>
        [ObservableProperty]
        private DateTime _syncAfterDate = DateTime.Today.AddDays(-7);

        // ============================================================
        // Filter Settings
        // ============================================================

        [ObservableProperty]
        private string _excludePatternsText = "*.tmp, *.bak, ~$*, Thumbs.db, desktop.ini, .DS_Store";

        /// <summary>
        /// GetExcludeFolders splits this on commas, semicolons and line breaks.
        /// SaveSettingsFromProperties does not write it and LoadSettingsToProperties does not read
        /// it, so it starts from this default at every launch.
        /// </summary>
        [ObservableProperty]
        private string _excludeFoldersText = ".git, .svn, node_modules, bin, obj, $RECYCLE.BIN";

        /// <summary>
        /// CreateCopySettings multiplies by 1024 twice: 10 becomes 10,485,760 bytes. The long
        /// multiplication keeps large values from wrapping.
        /// </summary>
        [ObservableProperty]
        private long _maxFileSizeMB;

        // ============================================================
        // Performance Settings
        // ============================================================

        [ObservableProperty]
        private bool _limitBandwidth;

        /// <summary>
        /// Passed with LimitBandwidth to the copier. Both are saved and loaded with the settings.
        /// </summary>
        [ObservableProperty]
        private int _maxBandwidthMBps = 50;

        /// <summary>
        /// Only copied into CopySettings; the desktop log written after a run depends on
        /// CreateLogFile instead.
        /// </summary>
        [ObservableProperty]
        private bool _autoSaveLog = true;

        // ============================================================
        // Advanced Settings
        // ============================================================

        [ObservableProperty]
        private bool _verboseLogging;

        [ObservableProperty]
        private bool _portableMode;

        [ObservableProperty]
        private bool _parallelJobs;

        [ObservableProperty]
        private int _maxParallelJobs = 2;

        /// <summary>
        /// Passed to the copier as UseVSS.
        /// </summary>
        [ObservableProperty]
        private bool _useVSS;

        /// <summary>
        /// Becomes CopySettings.DryRun for normal runs. PreviewJobAsync sets DryRun and SyncDryRun
        /// to true whatever this says.
        /// </summary>
        [ObservableProperty]
        private bool _dryRunMode;

        // ============================================================
        // Email Settings
        // ============================================================

        [ObservableProperty]
        private bool _sendEmailOnComplete;

        /// <summary>
        /// The email fields go unchanged to EmailService for the test mail and the completion
        /// mails. They are also copied into CopySettings under Smtp names.
        /// </summary>
        [ObservableProperty]
        private string _emailSmtpServer = string.Empty;

        /// <summary>
        /// 587 is the usual SMTP submission port.
        /// </summary>
        [ObservableProperty]
        private int _emailSmtpPort = 587;

        [ObservableProperty]
        private string _emailFrom = string.Empty;

        [ObservableProperty]
        private string _emailTo = string.Empty;

        [ObservableProperty]
        private string _emailUsername = string.Empty;

        [ObservableProperty]
        private string _emailPassword = string.Empty;

        [ObservableProperty]
        private bool _emailUseSsl = true;

        // ============================================================
        // Notification Settings
        // ============================================================

        [ObservableProperty]
        private bool _playSound = true;

        [ObservableProperty]
        private bool _minimizeToTray;

        [ObservableProperty]
        private bool _startMinimized;

        [ObservableProperty]
        private bool _darkMode;

        /// <summary>
        /// Read at the start of each RunJobAsync, so changing it during a run has no effect until
        /// the next run.
        /// </summary>
        [ObservableProperty]
        private bool _showProgressPopup = true;

        /// <summary>
        /// Loading a saved true value in LoadSettingsToProperties counts as a change from the
        /// default false. The handler below therefore calls SetAutoStart(true) at start-up as well.
        /// </summary>
        [ObservableProperty]
        private bool _startWithWindows;

        /// <summary>
        /// Runs on every real change of the flag, including the one made while loading settings.
        /// </summary>
        partial void OnStartWithWindowsChanged(bool value)
        {
            SystemActions.SetAutoStart(value);
        }

        [ObservableProperty]
        private bool _enableHotkeys;

        /// <summary>
        /// LoadSettingsToProperties sets this from ExplorerIntegration.IsInstalled(). When that is
        /// true, the handler runs Install again at start-up.
        /// </summary>
        [ObservableProperty]
        private bool _enableExplorerIntegration;

        /// <summary>
        /// Turning the flag on installs, and a failure only shows a warning. Turning it off
        /// uninstalls without any check.
        /// </summary>
        partial void OnEnableExplorerIntegrationChanged(bool value)
        {
            if (value)
            {
                InstallExplorerIntegration();
                return;
            }
            ExplorerIntegration.Uninstall();
        }

        // ============================================================
        // Filter Settings
        // ============================================================

        [ObservableProperty]
        private bool _useIncludeFilter;

        /// <summary>
        /// Passed as ParallelFileCount to the copier.
        /// </summary>
        [ObservableProperty]
        private int _parallelFileCount = 4;

        /// <summary>
        /// Passed, split by GetIncludePatterns, together with UseIncludeFilter. This text is not
        /// saved with the settings.
        /// </summary>
        [ObservableProperty]
        private string _includePatternsText = "*.docx, *.xlsx, *.pdf, *.jpg, *.png";

        // ============================================================
        // Post-Job Actions
        // ============================================================

        [ObservableProperty]
        private int _postJobActionIndex;

        /// <summary>
        /// ExecutePostJobActionAsync gets success from job.Status == Completed, so with this on,
        /// CompletedWithErrors, Cancelled and Failed runs skip the action.
        /// </summary>
        [ObservableProperty]
        private bool _postJobOnlyOnSuccess = true;

        /// <summary>
        /// Program and arguments go to SystemActions.ExecutePostJobAction whatever action is
        /// chosen.
        /// </summary>
        [ObservableProperty]
        private string _postJobProgram = string.Empty;

        [ObservableProperty]
        private string _postJobProgramArgs = string.Empty;

        // ============================================================
        // Delta Sync & Network Settings
        // ============================================================

        [ObservableProperty]
        private bool _useDeltaSync;

        /// <summary>
        /// Passed as DeltaSyncBlockSizeKB along with UseDeltaSync.
        /// </summary>
        [ObservableProperty]
        private int _deltaSyncBlockSizeKB = 64;

        /// <summary>
        /// Read by TryReconnectNetwork; when false, no reconnect is tried for missing source or
        /// destination paths.
        /// </summary>
        [ObservableProperty]
        private bool _autoReconnectNetwork = true;

        /// <summary>
        /// Passed to NetworkReconnect.ReconnectWithRetry as its retry count.
        /// </summary>
        [ObservableProperty]
        private int _networkReconnectRetries = 3;

        // ============================================================
        // Favorites & History
        // ============================================================

        public ObservableCollection<FavoritePath> FavoriteSourcePaths { get; } = new();
        public ObservableCollection<FavoritePath> FavoriteDestPaths { get; } = new();

        /// <summary>
        /// Newest first. AddToHistory inserts at index 0 and trims to MaxHistoryEntries, always
        /// together with _appSettings.JobHistory, so both lists keep the same order and length.
        /// </summary>
        public ObservableCollection<JobHistoryEntry> JobHistory { get; } = new();

        // ============================================================
        // Scheduling
        // ============================================================

        [ObservableProperty]
        private DateTime _scheduledDate = DateTime.Today;

        /// <summary>
        /// UpdateScheduledTime parses this with TimeSpan.TryParse: "09:00" gives nine hours. Text
        /// that does not parse leaves the job's ScheduledTime unchanged.
        /// </summary>
        [ObservableProperty]
        private string _scheduledTimeText = "09:00";

        /// <summary>
        /// Cast straight to ScheduleRepeat, so the order of the combo items must match the order of
        /// the enum values.
        /// </summary>
        [ObservableProperty]
        private int _repeatModeIndex;

        /// <summary>
        /// Both date and time edits rebuild the selected job's ScheduledTime from the pair.
        /// </summary>
        partial void OnScheduledDateChanged(DateTime value) => UpdateScheduledTime();
        partial void OnScheduledTimeTextChanged(string value) => UpdateScheduledTime();
        /// <summary>
        /// With no job selected, the index changes but no job gets the repeat mode.
        /// </summary>
        partial void OnRepeatModeIndexChanged(int value)
        {
            if (SelectedJob != null)
                SelectedJob.RepeatMode = (ScheduleRepeat)value;
        }

        // ============================================================
        // Path Validation Status
        // ============================================================

        [ObservableProperty]
        private string _sourcePathStatus = string.Empty;

        /// <summary>
        /// The status texts and validity flags are written only by CheckPathsAsync.
        /// </summary>
        [ObservableProperty]
        private string _destinationPathStatus = string.Empty;

        [ObservableProperty]
        private bool _isSourceValid;

        [ObservableProperty]
        private bool _isDestinationValid;

        /// <summary>
        /// Computed properties that read SelectedJob get no notification on their own, so each one
        /// is raised here. The schedule fields are then loaded from the new job.
        /// </summary>
        partial void OnSelectedJobChanged(CopyJob? value)
        {
            OnPropertyChanged(nameof(HasSelectedJob));
            OnPropertyChanged(nameof(IsCopyMode));
            OnPropertyChanged(nameof(IsSyncMode));
            OnPropertyChanged(nameof(IsMirrorMode));
            OnPropertyChanged(nameof(ModeDescription));
            OnPropertyChanged(nameof(IsSyncOrMirrorMode));

            // Update scheduling UI when job changes
            if (value != null)
            {
                // Order matters. Setting ScheduledDate first writes the new date with the previous
                // time text into this job, and setting ScheduledTimeText then puts back this job's
                // own HH:mm. Seconds of the stored time are lost in this round trip; for example,
                // 09:00:30 becomes 09:00.
                ScheduledDate = value.ScheduledTime.Date;
                ScheduledTimeText = value.ScheduledTime.ToString("HH:mm");
                // RepeatModeIndex's handler writes the same value back into the job.
                RepeatModeIndex = (int)value.RepeatMode;

                // Validate paths
                _ = CheckPathsAsync();
            }
        }

        // Recovery level text for UI display
        public string RecoveryLevelText
        {
            get
            {
                // Bands: 0-24, 25-49, 50-74, 75 and up, the same cut points that CreateCopySettings
                // uses for RecoveryIntensity.
                return RecoveryLevel switch
                {
                    < 25 => "Schnellste Wiederherstellung (64 KB Blöcke)",
                    < 50 => "Schnelle Wiederherstellung (16 KB Blöcke)",
                    < 75 => "Ausgewogene Wiederherstellung (4 KB Blöcke)",
                    _ => "Beste Wiederherstellung (512 Byte Blöcke)"
                };
            }
        }

        /// <summary>
        /// Keeps the band text in step with the slider.
        /// </summary>
        partial void OnRecoveryLevelChanged(int value)
        {
            OnPropertyChanged(nameof(RecoveryLevelText));
        }

        /// <summary>
        /// Whether the selected job is in copy mode.
        /// </summary>
        public bool IsCopyMode
        {
            // Only a true value changes the mode. A false coming from a binding is ignored, since
            // the setter of the newly chosen mode does the work.
            get => SelectedJob?.Mode == JobMode.Copy;
            set { if (value && SelectedJob != null) { SelectedJob.Mode = JobMode.Copy; OnModeChanged(); } }
        }

        /// <summary>
        /// Whether the selected job is in sync mode.
        /// </summary>
        public bool IsSyncMode
        {
            get => SelectedJob?.Mode == JobMode.Sync;
            set { if (value && SelectedJob != null) { SelectedJob.Mode = JobMode.Sync; OnModeChanged(); } }
        }

        /// <summary>
        /// Whether the selected job is in mirror mode.
        /// </summary>
        public bool IsMirrorMode
        {
            get => SelectedJob?.Mode == JobMode.Mirror;
            set { if (value && SelectedJob != null) { SelectedJob.Mode = JobMode.Mirror; OnModeChanged(); } }
        }

        /// <summary>
        /// Raises the properties that depend on the mode. Mirror and Sync share IsSyncOrMirrorMode.
        /// </summary>
        private void OnModeChanged()
        {
            OnPropertyChanged(nameof(ModeDescription));
            OnPropertyChanged(nameof(IsSyncOrMirrorMode));
        }

        /// <summary>
        /// Description of the selected job's mode.
        /// </summary>
        public string ModeDescription => SelectedJob?.Mode switch
        {
            JobMode.Copy => "Kopiert alle Dateien von der Quelle zum Ziel. Bestehende Dateien werden je nach Einstellung überschrieben.",
            JobMode.Sync => "Kopiert nur neue oder geänderte Dateien (basierend auf Datum und Größe). Ideal für inkrementelle Backups.",
            JobMode.Mirror => "Wie Synchronisieren, aber löscht zusätzlich Dateien im Ziel, die in der Quelle nicht mehr existieren.",
            _ => ""
        };

        /// <summary>
        /// Whether the selected job is in sync or mirror mode.
        /// </summary>
        public bool IsSyncOrMirrorMode => SelectedJob?.Mode == JobMode.Sync || SelectedJob?.Mode == JobMode.Mirror;

        /// <summary>
        /// Build date of the application.
        /// </summary>
        public string BuildDate => "Januar 2025";

        /// <summary>
        /// Number of jobs currently running.
        /// </summary>
        public int RunningJobsCount => Jobs.Count(j => j.Status == JobStatus.Running);

        /// <summary>
        /// Whether a job is selected.
        /// </summary>
        public bool HasSelectedJob => SelectedJob != null;

        /// <summary>
        /// Initializes a new instance of the <see cref="MainViewModel"/> class.
        /// </summary>
        public MainViewModel()
        {
            // Load settings
            _appSettings = JobStorage.LoadSettings();
            // Runs before any job exists, so the DarkMode, StartWithWindows and explorer change
            // handlers fire now, while SelectedJob is still null.
            LoadSettingsToProperties();

            // Favourites and history are kept in the settings; the lists show the saved entries.
            foreach (var favorite in _appSettings.FavoritePaths)
            {
                (favorite.IsSource ? FavoriteSourcePaths : FavoriteDestPaths).Add(favorite);
            }
            // Stored history is already newest first, so it is copied in the same order.
            foreach (var entry in _appSettings.JobHistory)
            {
                JobHistory.Add(entry);
            }

            // Load saved jobs
            var savedJobs = JobStorage.LoadJobs();
            // Jobs are added as loaded, with their saved status.
            foreach (var job in savedJobs)
            {
                Jobs.Add(job);
            }

            // Create a default job if none exist
            if (Jobs.Count == 0)
            {
                // With no stored jobs, a "Job 1" is created, selected and written at once through
                // SaveAll.
                AddNewJob();
            }
            else
            {
                // Selecting triggers OnSelectedJobChanged, which loads the schedule fields and
                // starts a path check.
                SelectedJob = Jobs.First();
            }

            // Initialize scheduler timer
            _schedulerTimer = new System.Timers.Timer(60000); // Check every minute
            // Elapsed checks every 60,000 ms, so a scheduled job can start up to about a minute
            // after its time.
            _schedulerTimer.Elapsed += CheckScheduledJobs;
            _schedulerTimer.Start();

            // Initialize auto-save timer (every 30 seconds)
            _autoSaveTimer = new System.Timers.Timer(30000);
            // Saves on the UI thread, so the lists are not read while the UI changes them.
            _autoSaveTimer.Elapsed += (s, e) => Application.Current?.Dispatcher.Invoke(SaveAll);
            // Starts after the jobs are loaded, so the first automatic save writes the loaded
            // state.
            _autoSaveTimer.Start();
        }

        /// <summary>
        /// Fires both on user toggles and when LoadSettingsToProperties sets a saved true.
        /// </summary>
        partial void OnDarkModeChanged(bool value)
        {
            ApplyTheme(value);
        }

        /// <summary>
        /// Replaces seven brushes in Application.Resources under fixed keys. Views that look these
        /// keys up dynamically pick up the new colours. Without an Application it does nothing.
        /// </summary>
        private void ApplyTheme(bool darkMode)
        {
            var app = Application.Current;
            if (app == null) return;

            if (darkMode)
            {
                app.Resources["ThemeBackground"] = new SolidColorBrush(Color.FromRgb(30, 30, 30));
                app.Resources["ThemeBackgroundAlt"] = new SolidColorBrush(Color.FromRgb(37, 37, 38));
                app.Resources["ThemeForeground"] = new SolidColorBrush(Color.FromRgb(204, 204, 204));
                app.Resources["ThemeForegroundMuted"] = new SolidColorBrush(Color.FromRgb(128, 128, 128));
                app.Resources["ThemeBorder"] = new SolidColorBrush(Color.FromRgb(60, 60, 60));
                app.Resources["ThemeCardBackground"] = new SolidColorBrush(Color.FromRgb(45, 45, 45));
                app.Resources["ThemeInputBackground"] = new SolidColorBrush(Color.FromRgb(60, 60, 60));
            }
            else
            {
                app.Resources["ThemeBackground"] = new SolidColorBrush(Colors.White);
                app.Resources["ThemeBackgroundAlt"] = new SolidColorBrush(Color.FromRgb(245, 245, 245));
                app.Resources["ThemeForeground"] = new SolidColorBrush(Color.FromRgb(51, 51, 51));
                app.Resources["ThemeForegroundMuted"] = new SolidColorBrush(Color.FromRgb(102, 102, 102));
                app.Resources["ThemeBorder"] = new SolidColorBrush(Color.FromRgb(224, 224, 224));
                app.Resources["ThemeCardBackground"] = new SolidColorBrush(Colors.White);
                app.Resources["ThemeInputBackground"] = new SolidColorBrush(Colors.White);
            }
        }

        /// <summary>
        /// Loads settings from AppSettings into UI properties.
        /// </summary>
        private void LoadSettingsToProperties()
        {
            // Each assignment goes through the generated setter, so change handlers run for every
            // value that differs from its field default.
            IncludeSubfolders = _appSettings.IncludeSubfolders;
            PreserveAttributes = _appSettings.PreserveAttributes;
            PreserveTimestamps = _appSettings.PreserveTimestamps;
            OverwriteExisting = _appSettings.OverwriteExisting;
            CopyEmptyDirectories = _appSettings.CopyEmptyDirectories;
            SkipDamagedFiles = _appSettings.SkipDamagedFiles;
            UndamagedFirst = _appSettings.UndamagedFirst;
            VerifyWithHash = _appSettings.VerifyWithHash;
            CreateLogFile = _appSettings.CreateLogFile;
            // Setting this raises RecoveryLevelText through OnRecoveryLevelChanged.
            RecoveryLevel = _appSettings.RecoveryLevel;
            MaxRetries = _appSettings.MaxRetries;
            SyncOnlyNewer = _appSettings.SyncOnlyNewer;
            SyncCompareSize = _appSettings.SyncCompareSize;
            SyncDeleteOrphans = _appSettings.SyncDeleteOrphans;
            SyncDryRun = _appSettings.SyncDryRun;
            // The stored list is joined with ", ", and SaveSettingsFromProperties splits on commas
            // to get it back. A pattern that itself contains a comma comes back as two.
            ExcludePatternsText = string.Join(", ", _appSettings.ExcludePatterns);
            MaxFileSizeMB = _appSettings.MaxFileSizeMB;
            LimitBandwidth = _appSettings.LimitBandwidth;
            MaxBandwidthMBps = _appSettings.MaxBandwidthMBps;
            PlaySound = _appSettings.PlaySoundOnComplete;
            SendEmailOnComplete = _appSettings.SendEmailOnComplete;
            EmailSmtpServer = _appSettings.EmailSmtpServer;
            EmailSmtpPort = _appSettings.EmailSmtpPort;
            EmailFrom = _appSettings.EmailFrom;
            EmailTo = _appSettings.EmailTo;
            EmailUsername = _appSettings.EmailUsername;
            EmailPassword = _appSettings.EmailPassword;
            EmailUseSsl = _appSettings.EmailUseSsl;
            MinimizeToTray = _appSettings.MinimizeToTray;
            StartMinimized = _appSettings.StartMinimized;
            DarkMode = _appSettings.DarkMode;
            StartWithWindows = _appSettings.StartWithWindows;
            // The explorer flag is read from the system's current state, not from the saved
            // settings.
            EnableExplorerIntegration = ExplorerIntegration.IsInstalled();
        }

        /// <summary>
        /// Saves UI properties to AppSettings.
        /// </summary>
        private void SaveSettingsFromProperties()
        {
            // Mirror of LoadSettingsToProperties. Only the fields listed here persist; the other
            // bound options keep their defaults at the next start.
            _appSettings.IncludeSubfolders = IncludeSubfolders;
            _appSettings.PreserveAttributes = PreserveAttributes;
            _appSettings.PreserveTimestamps = PreserveTimestamps;
            _appSettings.OverwriteExisting = OverwriteExisting;
            _appSettings.CopyEmptyDirectories = CopyEmptyDirectories;
            _appSettings.SkipDamagedFiles = SkipDamagedFiles;
            _appSettings.UndamagedFirst = UndamagedFirst;
            _appSettings.VerifyWithHash = VerifyWithHash;
            _appSettings.CreateLogFile = CreateLogFile;
            _appSettings.RecoveryLevel = RecoveryLevel;
            _appSettings.MaxRetries = MaxRetries;
            _appSettings.SyncOnlyNewer = SyncOnlyNewer;
            _appSettings.SyncCompareSize = SyncCompareSize;
            _appSettings.SyncDeleteOrphans = SyncDeleteOrphans;
            _appSettings.SyncDryRun = SyncDryRun;
            // Split on commas only, while GetExcludePatterns also splits on semicolons and line
            // breaks. "*.tmp; *.bak" is therefore saved as one entry but sent to the copier as
            // two.
            _appSettings.ExcludePatterns = ExcludePatternsText
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => !string.IsNullOrEmpty(p))
                .ToList();
            _appSettings.MaxFileSizeMB = MaxFileSizeMB;
            _appSettings.LimitBandwidth = LimitBandwidth;
            _appSettings.MaxBandwidthMBps = MaxBandwidthMBps;
            _appSettings.PlaySoundOnComplete = PlaySound;
            _appSettings.SendEmailOnComplete = SendEmailOnComplete;
            _appSettings.EmailSmtpServer = EmailSmtpServer;
            _appSettings.EmailSmtpPort = EmailSmtpPort;
            _appSettings.EmailFrom = EmailFrom;
            _appSettings.EmailTo = EmailTo;
            _appSettings.EmailUsername = EmailUsername;
            _appSettings.EmailPassword = EmailPassword;
            _appSettings.EmailUseSsl = EmailUseSsl;
            _appSettings.MinimizeToTray = MinimizeToTray;
            _appSettings.StartMinimized = StartMinimized;
            _appSettings.DarkMode = DarkMode;
            _appSettings.StartWithWindows = StartWithWindows;
        }

        /// <summary>
        /// Saves all jobs and settings to persistent storage.
        /// </summary>
        public void SaveAll()
        {
            // Settings are written before jobs. The auto-save timer calls this on the UI thread.
            SaveSettingsFromProperties();
            // Settings are written first, then the jobs, each through its own JobStorage call.
            JobStorage.SaveSettings(_appSettings);
            JobStorage.SaveJobs(Jobs);
        }

        /// <summary>
        /// Updates the scheduled time for the selected job.
        /// </summary>
        private void UpdateScheduledTime()
        {
            // A job and a parsable time are both needed. Five past nine on the chosen day comes
            // from "09:05", and the time part of ScheduledDate is discarded by .Date.
            if (SelectedJob != null && TimeSpan.TryParse(ScheduledTimeText, out var time))
            {
                SelectedJob.ScheduledTime = ScheduledDate.Date + time;
            }
        }

        /// <summary>
        /// Checks if any scheduled jobs should run now.
        /// </summary>
        private void CheckScheduledJobs(object? sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread. Jobs.ToList() takes a snapshot so the loop is not disturbed
            // if the job list changes meanwhile.
            var now = DateTime.Now;

            foreach (var job in Jobs.ToList())
            {
                // Only Pending jobs start. A job already running, or one that ended without a
                // repeat, is not picked up again.
                if (job.IsScheduled && job.Status == JobStatus.Pending && job.ScheduledTime <= now)
                {
                    // Execute on UI thread
                    Application.Current.Dispatcher.Invoke(async () =>
                    {
                        // Dispatcher.Invoke with an async lambda returns to the timer thread at
                        // the first await. The timer does not wait for the job, and the repeat
                        // step runs on the UI thread after the job ends.
                        await RunJobAsync(job);

                        // Handle repeat
                        if (job.RepeatMode != ScheduleRepeat.None)
                        {
                            // The next time steps on from the previous scheduled time until it lies
                            // after now. Example: a daily 09:00 job that was last due three days
                            // ago runs once and moves to tomorrow 09:00. AddMonths clamps the day,
                            // so the 31st becomes the 28th or 29th in February and stays on that
                            // day afterwards. An unknown repeat mode gets no next time.
                            var next = job.ScheduledTime;
                            // Loops at least once, so the next time is always after the previous
                            // scheduled time. A DateTime.MaxValue result ends the loop at once.
                            do
                            {
                                next = job.RepeatMode switch
                                {
                                    ScheduleRepeat.Daily => next.AddDays(1),
                                    ScheduleRepeat.Weekly => next.AddDays(7),
                                    ScheduleRepeat.Monthly => next.AddMonths(1),
                                    _ => DateTime.MaxValue
                                };
                            } while (next <= DateTime.Now);
                            // Setting Pending again lets a later timer tick start the job at its
                            // new time, whatever status the run ended with.
                            job.ScheduledTime = next;
                            job.Status = JobStatus.Pending;
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Checks if source and destination paths are valid.
        /// </summary>
        [RelayCommand]
        private async Task CheckPathsAsync()
        {
            // Nothing happens without a selected job. Source and destination are checked one after
            // the other, each on a pool thread.
            if (SelectedJob == null)
                return;

            // Check source path
            if (string.IsNullOrWhiteSpace(SelectedJob.SourcePath))
            {
                // An empty path clears the status text without an error message.
                SourcePathStatus = "";
                IsSourceValid = false;
            }
            else
            {
                await Task.Run(() =>
                {
                    try
                    {
                        if (Directory.Exists(SelectedJob.SourcePath))
                        {
                            var dirInfo = new DirectoryInfo(SelectedJob.SourcePath);
                            // Take(100) caps the count, so the text reads "37+" for 37 top-level
                            // files and "100+" for more. Subfolders are not looked into.
                            var files = dirInfo.EnumerateFiles("*", SearchOption.TopDirectoryOnly).Take(100).Count();
                            // Results go back through the dispatcher because the bound properties
                            // are set from a pool thread.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                SourcePathStatus = $"OK - {files}+ Dateien gefunden";
                                IsSourceValid = true;
                            });
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                SourcePathStatus = "Pfad nicht gefunden!";
                                IsSourceValid = false;
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            SourcePathStatus = $"Fehler: {ex.Message}";
                            IsSourceValid = false;
                        });
                    }
                });
            }

            // Check destination path
            if (string.IsNullOrWhiteSpace(SelectedJob.DestinationPath))
            {
                DestinationPathStatus = "";
                IsDestinationValid = false;
            }
            else
            {
                await Task.Run(() =>
                {
                    try
                    {
                        // An existing folder is tested by writing and deleting a uniquely named
                        // file. If either step throws, the destination is reported invalid with
                        // the exception message.
                        if (Directory.Exists(SelectedJob.DestinationPath))
                        {
                            // Test write access
                            var testFile = Path.Combine(SelectedJob.DestinationPath, $".mc4test_{Guid.NewGuid():N}");
                            File.WriteAllText(testFile, "test");
                            File.Delete(testFile);
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                DestinationPathStatus = "OK - Schreibzugriff vorhanden";
                                IsDestinationValid = true;
                            });
                        }
                        else
                        {
                            // Try to create the directory
                            Directory.CreateDirectory(SelectedJob.DestinationPath);
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                DestinationPathStatus = "OK - Verzeichnis erstellt";
                                IsDestinationValid = true;
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            DestinationPathStatus = $"Fehler: {ex.Message}";
                            IsDestinationValid = false;
                        });
                    }
                });
            }
        }

        /// <summary>
        /// Tests email configuration by sending a test email.
        /// </summary>
        [RelayCommand]
        private async Task TestEmailAsync()
        {
            // The message from the service is shown only when sending fails.
            var (success, message) = await EmailService.SendTestAsync(
                EmailSmtpServer,
                EmailSmtpPort,
                EmailUseSsl,
                EmailUsername,
                EmailPassword,
                EmailFrom,
                EmailTo);

            if (success)
            {
                MessageBox.Show(
                    "Test-E-Mail wurde erfolgreich gesendet!",
                    "E-Mail Test", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(
                    "E-Mail konnte nicht gesendet werden.\n\n" + message,
                    "E-Mail Test fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Adds a new copy job.
        /// </summary>
        [RelayCommand]
        private void AddJob()
        {
            // Same path as start-up: create, select and save.
            AddNewJob();
        }

        /// <summary>
        /// The name uses the current count plus one and is not checked against existing names.
        /// Removing "Job 2" of three and adding one gives a second "Job 3", and RunJobByNameAsync
        /// takes the first match.
        /// </summary>
        private void AddNewJob()
        {
            var job = new CopyJob
            {
                Name = $"Job {Jobs.Count + 1}",
                Mode = JobMode.Copy
            };
            Jobs.Add(job);
            SelectedJob = job;
            SaveAll();
        }

        /// <summary>
        /// Removes the selected copy job.
        /// </summary>
        [RelayCommand]
        private void RemoveJob()
        {
            // A running job cannot be removed. The selection moves to the job that took the
            // removed one's index, or to the new last one: removing index 2 of three selects index
            // 1.
            if (SelectedJob != null && SelectedJob.Status != JobStatus.Running)
            {
                var index = Jobs.IndexOf(SelectedJob);
                Jobs.Remove(SelectedJob);

                if (Jobs.Count > 0)
                {
                    SelectedJob = Jobs[Math.Min(index, Jobs.Count - 1)];
                }
                else
                {
                    SelectedJob = null;
                }
                SaveAll();
            }
        }

        /// <summary>
        /// Duplicates the selected copy job.
        /// </summary>
        [RelayCommand]
        private void DuplicateJob()
        {
            // Only name, paths and mode are copied, and scheduling is off. Every other job
            // property keeps CopyJob's defaults.
            if (SelectedJob != null)
            {
                var newJob = new CopyJob
                {
                    Name = SelectedJob.Name + " (Kopie)",
                    SourcePath = SelectedJob.SourcePath,
                    DestinationPath = SelectedJob.DestinationPath,
                    Mode = SelectedJob.Mode,
                    IsScheduled = false
                };
                Jobs.Add(newJob);
                SelectedJob = newJob;
                SaveAll();
            }
        }

        /// <summary>
        /// Opens folder browser for source path.
        /// </summary>
        [RelayCommand]
        private void BrowseSource()
        {
            if (SelectedJob == null) return;

            // Cancelling the dialog leaves the path as it was. A chosen folder starts a new path
            // check.
            var dialog = new OpenFolderDialog
            {
                Title = "Quellordner auswählen"
            };
            if (dialog.ShowDialog() == true)
            {
                SelectedJob.SourcePath = dialog.FolderName;
                _ = CheckPathsAsync();
            }
        }

        /// <summary>
        /// Opens folder browser for destination path.
        /// </summary>
        [RelayCommand]
        private void BrowseDestination()
        {
            if (SelectedJob == null) return;

            var dialog = new OpenFolderDialog
            {
                Title = "Zielordner auswählen"
            };
            if (dialog.ShowDialog() == true)
            {
                SelectedJob.DestinationPath = dialog.FolderName;
                _ = CheckPathsAsync();
            }
        }

        /// <summary>
        /// Starts the selected job.
        /// </summary>
        [RelayCommand]
        private async Task StartSelectedJobAsync()
        {
            // Runs through the same RunJobAsync as scheduled and batch runs.
            if (SelectedJob != null)
            {
                await RunJobAsync(SelectedJob);
            }
        }

        /// <summary>
        /// Starts all jobs in the queue.
        /// </summary>
        [RelayCommand]
        private async Task StartAllJobsAsync()
        {
            // Snapshot of every job that is not running and has both paths, including completed
            // and failed ones. Jobs with a missing path are skipped here without a message.
            var pendingJobs = Jobs
                .Where(j => j.Status != JobStatus.Running && !string.IsNullOrEmpty(j.SourcePath) && !string.IsNullOrEmpty(j.DestinationPath))
                .ToList();

            foreach (var job in pendingJobs)
            {
                // Awaited one by one, so the jobs run in list order and never in parallel from
                // this command.
                await RunJobAsync(job);
            }
        }

        /// <summary>
        /// Splits on commas, semicolons and line breaks, then drops entries that are empty after
        /// trimming. "*.tmp;\n *.bak" gives "*.tmp" and "*.bak".
        /// </summary>
        private List<string> GetExcludePatterns()
        {
            return ExcludePatternsText
                .Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => !string.IsNullOrEmpty(p))
                .ToList();
        }

        /// <summary>
        /// Same rules as GetExcludePatterns, applied to the folder text.
        /// </summary>
        private List<string> GetExcludeFolders()
        {
            return ExcludeFoldersText
                .Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => !string.IsNullOrEmpty(p))
                .ToList();
        }

        /// <summary>
        /// Snapshot of the bound options taken when a run starts. Later edits do not reach a
        /// running copier. RobustMode is on from 25: RecoveryLevel 30 gives RobustMode on and
        /// RecoveryIntensity 1.
        /// </summary>
        private CopySettings CreateCopySettings()
        {
            return new CopySettings
            {
                IncludeSubfolders = IncludeSubfolders,
                CopyAttributes = PreserveAttributes,
                OverwriteExisting = OverwriteExisting,
                OnlyNewerFiles = !OverwriteExisting, // If not overwrite, only copy newer
                CopyEmptyFolders = CopyEmptyDirectories,

                // Damaged file handling
                SkipDamagedFiles = SkipDamagedFiles,
                RobustMode = RecoveryLevel >= 25,
                RecoveryIntensity = RecoveryLevel switch
                {
                    < 25 => 0,
                    < 50 => 1,
                    < 75 => 2,
                    _ => 3
                },
                RetryCount = MaxRetries,
                VerifyWithHash = VerifyWithHash,

                // Sync settings
                SyncOnlyNewer = SyncOnlyNewer,
                SyncCompareSize = SyncCompareSize,
                SyncDeleteOrphans = SyncDeleteOrphans,
                SyncDryRun = SyncDryRun,
                SyncUseTimeFilter = SyncUseTimeFilter,
                SyncAfterDate = SyncAfterDate,

                // Bandwidth settings
                LimitBandwidth = LimitBandwidth,
                MaxBandwidthMBps = MaxBandwidthMBps,

                // Filter settings
                ExcludePatterns = GetExcludePatterns(),
                ExcludeFolders = GetExcludeFolders(),
                MaxFileSize = MaxFileSizeMB * 1024L * 1024L,

                // Advanced settings
                AutoSaveLog = AutoSaveLog,
                VerboseLogging = VerboseLogging,
                UseVSS = UseVSS,
                DryRun = DryRunMode,

                // Notification settings
                PlaySoundOnComplete = PlaySound,
                SendEmailOnComplete = SendEmailOnComplete,
                SmtpServer = EmailSmtpServer,
                SmtpPort = EmailSmtpPort,
                SmtpUsername = EmailUsername,
                SmtpPassword = EmailPassword,
                SmtpUseSsl = EmailUseSsl,
                EmailRecipient = EmailTo,
                MinimizeToTray = MinimizeToTray,

                UseIncludeFilter = UseIncludeFilter,
                IncludePatterns = GetIncludePatterns(),
                ParallelFileCount = ParallelFileCount,
                UseDeltaSync = UseDeltaSync,
                DeltaSyncBlockSizeKB = DeltaSyncBlockSizeKB
            };
        }

        /// <summary>
        /// Same splitting rules as the exclude lists.
        /// </summary>
        private List<string> GetIncludePatterns()
        {
            return IncludePatternsText
                .Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => !string.IsNullOrEmpty(p))
                .ToList();
        }

        /// <summary>
        /// Runs a copy or sync job.
        /// </summary>
        private async Task RunJobAsync(CopyJob job)
        {
            // Marked Failed before the message box. A due scheduled job is then no longer Pending
            // while the box is open, so the next timer tick does not start it again.
            if (string.IsNullOrWhiteSpace(job.SourcePath) || string.IsNullOrWhiteSpace(job.DestinationPath))
            {
                // Failed before the box, so a due scheduled job is not picked up again meanwhile.
                job.Status = JobStatus.Failed;
                job.StatusText = "Fehler";
                MessageBox.Show(
                    "Bitte Quelle und Ziel angeben.",
                    "Eingabe erforderlich", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only the source has to exist here, after a reconnect try for a network path. The
            // destination is left to the copier once an unreachable network destination has had
            // its reconnect try.
            if (!Directory.Exists(job.SourcePath) && (!TryReconnectNetwork(job.SourcePath) || !Directory.Exists(job.SourcePath)))
            {
                // The source is missing even after any reconnect try.
                job.Status = JobStatus.Failed;
                job.StatusText = "Fehler";
                MessageBox.Show(
                    "Quellpfad existiert nicht:\n" + job.SourcePath,
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The destination gets a reconnect try when it cannot be reached, but the result is
            // not checked; the copier meets the path as it is.
            if (!NetworkReconnect.IsPathAccessible(job.DestinationPath))
            {
                TryReconnectNetwork(job.DestinationPath);
            }

            // Update job status
            job.Status = JobStatus.Running;
            // From here on the job counts as running for RunningJobsCount and IsAnyJobRunning.
            job.Progress = 0;
            job.StatusText = "Läuft...";
            IsAnyJobRunning = true;
            IsPaused = false;
            OnPropertyChanged(nameof(RunningJobsCount));

            // Taken after the status change, so it reflects the options at the moment of starting.
            var settings = CreateCopySettings();

            // For Mirror mode, enable sync delete
            if (job.Mode == JobMode.Mirror)
            {
                // Mirror forces deletion of orphans whatever SyncDeleteOrphans says. Sync keeps
                // the user's choice.
                settings.SyncDeleteOrphans = true;
            }

            // Replacing both fields hands Pause and Cancel to this run. FileResults is cleared,
            // but LogEntries keeps earlier runs' lines.
            _copier = new RobustFileCopier(settings);
            _cts = new CancellationTokenSource();
            FileResults.Clear();

            // Show progress popup if enabled
            if (ShowProgressPopup)
            {
                // Invoke from the UI thread runs inline. Creating the window inside it keeps it on
                // the dispatcher thread if this method was called from elsewhere.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _progressPopup = new ProgressPopup();
                    _progressPopup.Show();
                });
            }

            // The copier raises its events from its own threads. Each handler marshals with
            // Dispatcher.Invoke, which blocks the copier until the UI has applied the change.
            _copier.LogMessage += (s, e) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    LogEntries.Add(new LogEntry
                    {
                        Timestamp = e.Timestamp,
                        Level = e.Level,
                        Message = e.Message
                    });
                    // Caps the view at 5000 lines by dropping the oldest one per new entry.
                    if (LogEntries.Count > 5000)
                    {
                        LogEntries.RemoveAt(0);
                    }
                });
            };

            // Only the file name part is shown, without the folder.
            _copier.FileProgress += (s, e) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CurrentFileName = Path.GetFileName(e.SourcePath);
                });
            };

            // UpdateFilter is needed because adding to FileResults does not notify the filtered
            // properties.
            _copier.FileCopied += (s, e) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    FileResults.Add(e.Result);
                    UpdateFilter();
                });
            };

            _copier.StatisticsUpdated += (s, stats) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    job.Progress = stats.ProgressPercent;
                    OverallProgress = stats.ProgressPercent;
                    TransferRateText = stats.FormattedTransferRate;
                    CopiedBytesText = CopyStatistics.FormatBytes(stats.CopiedBytes);
                    TotalBytesText = CopyStatistics.FormatBytes(stats.TotalBytes);

                    // Hours are shown only from one hour up: 3725 seconds gives "1:02:05" and 125
                    // seconds gives "02:05". No estimate, or zero seconds, gives "--:--".
                    if (stats.EstimatedTimeRemaining.HasValue && stats.EstimatedTimeRemaining.Value.TotalSeconds > 0)
                    {
                        var eta = stats.EstimatedTimeRemaining.Value;
                        if (eta.TotalHours >= 1)
                            EtaText = $"{(int)eta.TotalHours}:{eta.Minutes:D2}:{eta.Seconds:D2}";
                        else
                            EtaText = $"{eta.Minutes:D2}:{eta.Seconds:D2}";
                    }
                    else
                    {
                        EtaText = "--:--";
                    }

                    // Update job progress counters
                    job.TotalFiles = stats.TotalFiles;
                    job.CopiedFiles = stats.CopiedFiles;
                    job.FailedFiles = stats.FailedFiles;

                    // Update progress popup
                    if (_progressPopup != null)
                    {
                        // Same rule as EtaText: a missing or non-positive estimate becomes 0
                        // seconds for the popup.
                        long etaSeconds = stats.EstimatedTimeRemaining.HasValue && stats.EstimatedTimeRemaining.Value.TotalSeconds > 0
                            ? (long)stats.EstimatedTimeRemaining.Value.TotalSeconds
                            : 0;

                        _progressPopup.UpdateProgress(
                            stats.ProgressPercent,
                            "Kopiere: " + CurrentFileName,
                            (long)stats.CurrentTransferRate,
                            etaSeconds
                        );
                    }
                });
            };

            // Wall-clock start, used only for the duration in the completion mails.
            var startTime = DateTime.Now;

            // Any exception in this block, including from the mail, log file or history steps
            // after the status was set, reaches the general catch and turns the job Failed.
            try
            {
                CurrentStatusText = "Verarbeite: " + job.DisplayName;

                CopyStatistics result;
                // Copy uses CopyAsync; Sync and Mirror both use SyncAsync and differ only in
                // SyncDeleteOrphans.
                if (job.Mode == JobMode.Copy)
                {
                    result = await _copier.CopyAsync(job.SourcePath, job.DestinationPath, _cts.Token);
                }
                else
                {
                    result = await _copier.SyncAsync(job.SourcePath, job.DestinationPath, _cts.Token);
                }

                job.LastRun = DateTime.Now;
                job.LastRunText = job.LastRun.Value.ToString("dd.MM.yyyy HH:mm");

                // Success means no failed files. Skipped files do not count against it.
                var success = result.FailedFiles == 0;
                if (success)
                {
                    job.Status = JobStatus.Completed;
                    job.StatusText = $"{result.CopiedFiles} Dateien";
                }
                else
                {
                    job.Status = JobStatus.CompletedWithErrors;
                    job.StatusText = $"Mit {result.FailedFiles} Fehlern";
                }

                // Play completion sound
                if (PlaySound)
                {
                    // Sound, mail, log file and history run in this order, each only if its option
                    // is on.
                    PlayCompletionSound(success);
                }

                // Send email notification
                if (SendEmailOnComplete)
                {
                    await EmailService.SendJobCompletedAsync(
                        EmailSmtpServer, EmailSmtpPort, EmailUseSsl,
                        EmailUsername, EmailPassword, EmailFrom, EmailTo,
                        job.DisplayName, success,
                        result.TotalFiles, result.CopiedFiles, result.FailedFiles,
                        DateTime.Now - startTime);
                }

                // Save log file if enabled
                if (CreateLogFile)
                {
                    // Written to the desktop, separate from the log export.
                    await SaveLogFileAsync(job, result);
                }

                // Add to history
                AddToHistory(job, result, success);
            }
            catch (OperationCanceledException)
            {
                // The cancelled path sends no mail and adds no history entry.
                job.Status = JobStatus.Cancelled;
                job.StatusText = "Abgebrochen";
            }
            catch (Exception ex)
            {
                // Also reached for failures of the mail and log steps after a finished copy, which
                // then overwrite the Completed status.
                job.Status = JobStatus.Failed;
                job.StatusText = "Fehler";
                job.ErrorMessage = ex.Message;
                MessageBox.Show(ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);

                // Send error email
                if (SendEmailOnComplete)
                {
                    await EmailService.SendJobCompletedAsync(
                        EmailSmtpServer, EmailSmtpPort, EmailUseSsl,
                        EmailUsername, EmailPassword, EmailFrom, EmailTo,
                        job.DisplayName, false,
                        0, 0, 0, DateTime.Now - startTime);
                }
            }
            finally
            {
                // Recomputed from all jobs, since another run started meanwhile may still be
                // going.
                IsAnyJobRunning = Jobs.Any(j => j.Status == JobStatus.Running);
                OnPropertyChanged(nameof(RunningJobsCount));
                CurrentStatusText = "Bereit";

                // Close progress popup
                if (_progressPopup != null)
                {
                    // Only Completed counts as success for the popup. Cancelled, failed and partly
                    // failed runs all end with the error wording.
                    var jobSuccess = job.Status == JobStatus.Completed;
                    // The popup is detached from the field before the dispatcher call, so a new
                    // run can set its own.
                    var popup = _progressPopup;
                    _progressPopup = null;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        popup.SetCompleted(jobSuccess, jobSuccess
                            ? "Abgeschlossen"
                            : "Mit Fehlern beendet");
                    });
                }

                // The copier is dropped so PauseResume stops acting. _cts is kept until the next
                // run replaces it.
                _copier = null;
                // Saves the new status, last-run time and history whatever the outcome.
                SaveAll();

                // Execute post-job action
                if (!IsAnyJobRunning && PostJobActionIndex > 0)
                {
                    // The post-job action runs only when this run is the last one still going, and
                    // it uses this job's outcome.
                    var lastJobSuccess = job.Status == JobStatus.Completed;
                    await ExecutePostJobActionAsync(lastJobSuccess);
                }
            }
        }

        /// <summary>
        /// Plays a sound to indicate job completion.
        /// </summary>
        private void PlayCompletionSound(bool success)
        {
            // Exceptions from playback are swallowed. Since this is called inside RunJobAsync's
            // try block, a sound error cannot mark a finished job Failed.
            try
            {
                System.Media.SystemSounds.Asterisk.Play();
            }
            catch { }
        }

        /// <summary>
        /// Toggles pause/resume.
        /// </summary>
        [RelayCommand]
        private void PauseResume()
        {
            // Without an active copier, for example after a run ended, the command does nothing.
            if (_copier == null) return;

            if (IsPaused)
            {
                _copier.Resume();
                IsPaused = false;
                CurrentStatusText = "Läuft...";
            }
            else
            {
                _copier.Pause();
                IsPaused = true;
                CurrentStatusText = "Pausiert";
            }
        }

        /// <summary>
        /// Cancels the current operation.
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            // Asks for confirmation first. The copier and the token source are both cancelled; the
            // job's status is then set by whichever exception the running copy raises in
            // RunJobAsync.
            if (MessageBox.Show(
               "Laufende Jobs wirklich abbrechen?",
               "Abbrechen",
               MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {

                _copier?.Cancel();
                _cts?.Cancel();
                IsPaused = false;
            }
        }

        /// <summary>
        /// Previews the job without actually copying files.
        /// </summary>
        [RelayCommand]
        private async Task PreviewJobAsync()
        {
            // Same path checks as RunJobAsync but without reconnect tries and without touching the
            // job's status.
            if (SelectedJob == null) return;

            if (string.IsNullOrWhiteSpace(SelectedJob.SourcePath) || string.IsNullOrWhiteSpace(SelectedJob.DestinationPath))
            {
                MessageBox.Show(
                    "Bitte Quelle und Ziel angeben.",
                    "Eingabe erforderlich", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var settings = CreateCopySettings();
            // Both dry-run switches are forced on whatever the options say, so neither copy nor
            // sync mode writes.
            settings.DryRun = true;
            settings.SyncDryRun = true;

            // A job that is still copying gets its copier back for Pause and Cancel afterwards.
            var runningCopier = _copier;
            // While the preview runs, Pause and Cancel act on the preview copier.
            _copier = new RobustFileCopier(settings);
            _cts = new CancellationTokenSource();
            FileResults.Clear();
            // Unlike a real run, the preview also clears the log view.
            LogEntries.Clear();

            _copier.LogMessage += (s, e) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    LogEntries.Add(new LogEntry
                    {
                        Timestamp = e.Timestamp,
                        Level = e.Level,
                        Message = e.Message
                    });
                });
            };

            try
            {
                CurrentStatusText = "Vorschau läuft...";
                // Set by hand because no job is marked Running during a preview.
                IsAnyJobRunning = true;

                if (SelectedJob.Mode == JobMode.Copy)
                {
                    await _copier.CopyAsync(SelectedJob.SourcePath, SelectedJob.DestinationPath, _cts.Token);
                }
                else
                {
                    await _copier.SyncAsync(SelectedJob.SourcePath, SelectedJob.DestinationPath, _cts.Token);
                }

                // The totals come from the copier's own Statistics after the dry run.
                MessageBox.Show(
                    "Vorschau abgeschlossen.\n\n" +
                    "Würde kopieren:\n" +
                    $"• {_copier.Statistics.TotalFiles} Dateien\n" +
                    $"• {CopyStatistics.FormatBytes(_copier.Statistics.TotalBytes)}",
                    "Vorschau",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Fehler bei der Vorschau: " + ex.Message,
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsAnyJobRunning = Jobs.Any(j => j.Status == JobStatus.Running);
                CurrentStatusText = "Bereit";
                // The earlier copier is restored only if it still reports IsRunning. Otherwise, or
                // when there was none, the field is left null.
                _copier = runningCopier?.IsRunning == true ? runningCopier : null;
            }
        }

        /// <summary>
        /// Clears the log.
        /// </summary>
        [RelayCommand]
        private void ClearLog()
        {
            // Also empties the file list and refreshes the filtered views.
            LogEntries.Clear();
            FileResults.Clear();
            UpdateFilter();
        }

        /// <summary>
        /// Exports the log to a file.
        /// </summary>
        [RelayCommand]
        private async Task ExportLogAsync()
        {
            // The default file name carries a timestamp, so repeated exports do not overwrite each
            // other by default.
            var dialog = new SaveFileDialog
            {
                Title = "Log exportieren",
                Filter = "Textdatei (*.txt)|*.txt|Alle Dateien (*.*)|*.*",
                FileName = $"cynotia_FileCopy_Log_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
                DefaultExt = ".txt"
            };

            if (dialog.ShowDialog() == true)
            {
                await ExportLogToFileAsync(dialog.FileName);
                MessageBox.Show(
                    "Log wurde gespeichert:\n" + dialog.FileName,
                    "Export erfolgreich",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Exports all jobs to a JSON file.
        /// </summary>
        [RelayCommand]
        private void ExportJobs()
        {
            // Jobs are converted to JobData before serialising, and the list is written indented
            // in one call. Any exception is shown instead of thrown.
            var dialog = new SaveFileDialog
            {
                Title = "Jobs exportieren",
                Filter = "JSON Datei (*.json)|*.json",
                FileName = $"cynotia_FileCopy_Jobs_{DateTime.Now:yyyyMMdd}.json",
                DefaultExt = ".json"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var json = JsonSerializer.Serialize(Jobs.Select(j => JobData.FromCopyJob(j)).ToList(), new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(dialog.FileName, json);
                    MessageBox.Show("Jobs wurden exportiert.",
                        "Export erfolgreich", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Fehler beim Export:\n" + ex.Message,
                        "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Imports jobs from a JSON file.
        /// </summary>
        [RelayCommand]
        private void ImportJobs()
        {
            // Imported jobs are appended to the list without replacing or comparing existing ones,
            // so importing twice gives each job twice.
            var dialog = new OpenFileDialog
            {
                Title = "Jobs importieren",
                Filter = "JSON Datei (*.json)|*.json"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var json = File.ReadAllText(dialog.FileName);
                    // A file containing the JSON literal null deserialises to null, and nothing
                    // happens with no message.
                    var jobs = JsonSerializer.Deserialize<List<JobData>>(json);

                    if (jobs != null)
                    {
                        foreach (var job in jobs)
                        {
                            Jobs.Add(job.ToCopyJob());
                        }
                        SaveAll();
                        MessageBox.Show($"{jobs.Count} Jobs wurden importiert.",
                            "Import erfolgreich", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Fehler beim Import:\n" + ex.Message,
                        "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Writes to the user's desktop under a name made of the mode and a timestamp to the
        /// second. Only the last 500 log entries are included.
        /// </summary>
        private async Task SaveLogFileAsync(CopyJob job, CopyStatistics stats)
        {
            var modeText = job.Mode.ToString();
            var logFileName = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                $"cynotia_FileCopy_{modeText}_{DateTime.Now:yyyyMMdd_HHmmss}.txt");

            var lines = new List<string>
            {
                "===========================================================",
                "               cynotia File Copy - Protokoll",
                "===========================================================",
                "",
                $"Job:          {job.DisplayName}",
                $"Modus:        {job.ModeText}",
                $"Datum:        {stats.StartTime:dd.MM.yyyy HH:mm:ss}",
                $"Quelle:       {job.SourcePath}",
                $"Ziel:         {job.DestinationPath}",
                $"Dauer:        {stats.ElapsedTime:hh\\:mm\\:ss}",
                "",
                "-----------------------------------------------------------",
                "                     Zusammenfassung",
                "-----------------------------------------------------------",
                $"Dateien gesamt:      {stats.TotalFiles}",
                $"Erfolgreich:         {stats.CopiedFiles}",
                $"Übersprungen:       {stats.SkippedFiles}",
                $"Fehlgeschlagen:      {stats.FailedFiles}",
                "",
                $"Bytes kopiert:       {CopyStatistics.FormatBytes(stats.CopiedBytes)}",
                "",
                "-----------------------------------------------------------",
                "                          Log",
                "-----------------------------------------------------------"
            };

            // Add log entries
            foreach (var entry in LogEntries.TakeLast(500)) // Last 500 entries
            {
                lines.Add($"[{entry.Timestamp:HH:mm:ss}] [{entry.Level}] {entry.Message}");
            }

            lines.Add("");
            lines.Add("===========================================================");
            lines.Add("                (c) 2025 cynotia IT GmbH");
            lines.Add("===========================================================");

            await File.WriteAllLinesAsync(logFileName, lines);
        }

        /// <summary>
        /// Unlike SaveLogFileAsync, this writes every log entry and every job, and its statistics
        /// are counted from FileResults, which holds only the latest run.
        /// </summary>
        private async Task ExportLogToFileAsync(string filePath)
        {
            var lines = new List<string>
            {
                "===========================================================",
                "               cynotia File Copy - Protokoll",
                "===========================================================",
                ""
            };

            // Header with job info
            lines.Add($"Exportiert am: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
            lines.Add($"Anzahl Jobs: {Jobs.Count}");
            lines.Add("");
            lines.Add("-----------------------------------------------------------");
            lines.Add("                         Jobs");
            lines.Add("-----------------------------------------------------------");

            foreach (var job in Jobs)
            {
                lines.Add($"  [{job.ModeText}] {job.DisplayName}");
                lines.Add($"    Quelle: {job.SourcePath}");
                lines.Add($"    Ziel: {job.DestinationPath}");
                lines.Add($"    Status: {job.StatusText}");
                lines.Add($"    Letzter Lauf: {job.LastRunText}");
                lines.Add("");
            }

            lines.Add("-----------------------------------------------------------");
            lines.Add("                       Protokoll");
            lines.Add("-----------------------------------------------------------");

            // Add log entries
            foreach (var entry in LogEntries)
            {
                // Levels other than Warning and Error are written as INFO.
                var level = entry.Level switch
                {
                    LogLevel.Warning => "[WARNUNG]",
                    LogLevel.Error => "[FEHLER]",
                    _ => "[INFO]"
                };

                lines.Add($"[{entry.Timestamp:HH:mm:ss}] {level} {entry.Message}");
            }

            // Add problematic files info if any
            var problematicFiles = FileResults.Where(f =>
                f.Status == FileResultStatus.Failed ||
                f.Status == FileResultStatus.PartialSuccess ||
                f.Status == FileResultStatus.VerificationFailed).ToList();

            if (problematicFiles.Any())
            {
                lines.Add("");
                lines.Add("-----------------------------------------------------------");
                lines.Add("                 Problematische Dateien");
                lines.Add("-----------------------------------------------------------");

                foreach (var file in problematicFiles)
                {
                    lines.Add($"[{file.Status}] {file.SourcePath}");
                    if (!string.IsNullOrEmpty(file.ErrorMessage))
                    {
                        lines.Add($"    Fehler: {file.ErrorMessage}");
                    }
                    if (file.BytesLost > 0)
                    {
                        lines.Add($"    Datenverlust: {CopyStatistics.FormatBytes(file.BytesLost)}");
                    }
                }
            }

            // Statistics summary
            lines.Add("");
            lines.Add("-----------------------------------------------------------");
            lines.Add("                      Statistik");
            lines.Add("-----------------------------------------------------------");
            lines.Add($"Dateien gesamt: {FileResults.Count}");
            // Verified counts as a success together with Success.
            lines.Add($"Erfolgreich: {FileResults.Count(f => f.Status == FileResultStatus.Success || f.Status == FileResultStatus.Verified)}");
            lines.Add($"Fehlgeschlagen: {FileResults.Count(f => f.Status == FileResultStatus.Failed || f.Status == FileResultStatus.VerificationFailed)}");
            lines.Add($"Übersprungen: {FileResults.Count(f => f.Status == FileResultStatus.Skipped)}");
            lines.Add($"Beschädigt: {FileResults.Count(f => f.Status == FileResultStatus.PartialSuccess)}");

            lines.Add("");
            lines.Add("===========================================================");
            lines.Add("                (c) 2025 cynotia IT GmbH");
            lines.Add("===========================================================");

            await File.WriteAllLinesAsync(filePath, lines);
        }

        /// <summary>
        /// Runs a job by its name (for batch mode).
        /// </summary>
        public async Task RunJobByNameAsync(string jobName)
        {
            // Names are compared ignoring case, and the first match is run. An unknown name does
            // nothing.
            var job = Jobs.FirstOrDefault(j => j.Name.Equals(jobName, StringComparison.OrdinalIgnoreCase));
            if (job != null)
            {
                await RunJobAsync(job);
            }
        }

        /// <summary>
        /// Sets the source path from an external caller.
        /// </summary>
        public void SetSourceFromExternal(string sourcePath)
        {
            // Paths that are empty or are not an existing folder are ignored.
            if (string.IsNullOrEmpty(sourcePath) || !Directory.Exists(sourcePath))
                return;

            // Create or get selected job
            if (SelectedJob == null)
            {
                // AddNewJob selects the new job, so the check below finds it.
                AddNewJob();
            }

            if (SelectedJob != null)
            {
                SelectedJob.SourcePath = sourcePath;
                // Trailing separators are trimmed first, so a path ending in "\Data\" gives the
                // name "Data" instead of an empty one.
                SelectedJob.Name = Path.GetFileName(sourcePath.TrimEnd('\\', '/'));
                // Re-raises SelectedJob so bindings reread the changed job.
                OnPropertyChanged(nameof(SelectedJob));

                // Validate paths
                if (CheckPathsCommand.CanExecute(null))
                    CheckPathsCommand.Execute(null);
            }
        }

        // ============================================================
        // System Actions
        // ============================================================

        private bool TryReconnectNetwork(string path)
        {
            // Only UNC paths (starting with two backslashes) and drive-letter paths are tried. A
            // relative path such as "data" returns false without any attempt.
            if (!AutoReconnectNetwork) return false;
            if (!path.StartsWith("\\\\") && (path.Length < 2 || path[1] != ':')) return false;

            // Called from RunJobAsync on the UI thread, so the reconnect tries block it until they
            // are done.
            CurrentStatusText = "Versuche Netzwerkverbindung wiederherzustellen...";

            var (success, message) = NetworkReconnect.ReconnectWithRetry(path, NetworkReconnectRetries, 2000);

            // The result is logged either way; a failure is a warning.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (success)
                {
                    LogEntries.Add(new LogEntry
                    {
                        Timestamp = DateTime.Now,
                        Level = LogLevel.Info,
                        Message = "Netzwerk wiederverbunden: " + message
                    });
                }
                else
                {
                    LogEntries.Add(new LogEntry
                    {
                        Timestamp = DateTime.Now,
                        Level = LogLevel.Warning,
                        Message = "Netzwerkverbindung fehlgeschlagen: " + message
                    });
                }
            });

            return success;
        }

        /// <summary>
        /// Runs speed diagnostic to diagnose slow transfers.
        /// </summary>
        [RelayCommand]
        private async Task RunSpeedDiagnosticAsync()
        {
            // Needs a selected job; its paths go unchecked to SpeedDiagnostic.
            if (SelectedJob == null)
            {
                MessageBox.Show("Bitte wähle zuerst einen Job aus.",
                    "Diagnose", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            CurrentStatusText = "Führe Geschwindigkeitsdiagnose durch...";

            try
            {
                double currentSpeedMBps = 0;
                // Only a rate in MB/s is used. "12 MB/s" gives 12, while the idle text "-- MB/s"
                // fails to parse and gives 0.
                if (TransferRateText.Contains("MB/s"))
                {
                    // Any other unit or unparsable text leaves currentSpeedMBps at 0.
                    double.TryParse(TransferRateText.Replace("MB/s", "").Trim(), out currentSpeedMBps);
                }

                var result = await SpeedDiagnostic.AnalyzeAsync(
                    SelectedJob.SourcePath,
                    SelectedJob.DestinationPath,
                    currentSpeedMBps);

                MessageBox.Show(result.GetSummary(), "Geschwindigkeitsdiagnose",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Diagnose-Fehler: " + ex.Message,
                    "Fehler",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Resets the status even when the diagnostic throws.
                CurrentStatusText = "Bereit";
            }
        }

        // ============================================================
        // Favorites & History Commands
        // ============================================================

        /// <summary>
        /// Adds current source path to favorites.
        /// </summary>
        [RelayCommand]
        private void AddSourceFavorite()
        {
            // Needs a selected job with a source path. The favourite is named after the last path
            // segment.
            if (SelectedJob == null || string.IsNullOrEmpty(SelectedJob.SourcePath))
                return;

            var name = Path.GetFileName(SelectedJob.SourcePath);
            // A root such as "D:\" has no file-name part, so the whole path is used as the name.
            if (string.IsNullOrEmpty(name))
                name = SelectedJob.SourcePath;

            // Two separate FavoritePath objects go into the observable list and into the settings.
            // No check is made for an existing entry with the same path.
            FavoriteSourcePaths.Add(new FavoritePath
            {
                Name = name,
                Path = SelectedJob.SourcePath,
                IsSource = true
            });

            _appSettings.FavoritePaths.Add(new FavoritePath
            {
                Name = name,
                Path = SelectedJob.SourcePath,
                IsSource = true
            });

            SaveAll();
        }

        /// <summary>
        /// Adds current destination path to favorites.
        /// </summary>
        [RelayCommand]
        private void AddDestFavorite()
        {
            // Same rules as AddSourceFavorite, for the destination.
            if (SelectedJob == null || string.IsNullOrEmpty(SelectedJob.DestinationPath))
                return;

            var name = Path.GetFileName(SelectedJob.DestinationPath);
            if (string.IsNullOrEmpty(name))
                name = SelectedJob.DestinationPath;

            FavoriteDestPaths.Add(new FavoritePath
            {
                Name = name,
                Path = SelectedJob.DestinationPath,
                IsSource = false
            });

            _appSettings.FavoritePaths.Add(new FavoritePath
            {
                Name = name,
                Path = SelectedJob.DestinationPath,
                IsSource = false
            });

            SaveAll();
        }

        /// <summary>
        /// Applies a favorite source path.
        /// </summary>
        [RelayCommand]
        private void ApplySourceFavorite(FavoritePath favorite)
        {
            // Only sets the path; unlike browsing, no path check is started.
            if (SelectedJob != null && favorite != null)
            {
                SelectedJob.SourcePath = favorite.Path;
            }
        }

        /// <summary>
        /// Applies a favorite destination path.
        /// </summary>
        [RelayCommand]
        private void ApplyDestFavorite(FavoritePath favorite)
        {
            if (SelectedJob != null && favorite != null)
            {
                SelectedJob.DestinationPath = favorite.Path;
            }
        }

        /// <summary>
        /// Clears job history.
        /// </summary>
        [RelayCommand]
        private void ClearHistory()
        {
            // The view and the stored history are both cleared and then saved.
            JobHistory.Clear();
            _appSettings.JobHistory.Clear();
            SaveAll();
        }

        /// <summary>
        /// Adds a job to history.
        /// </summary>
        private void AddToHistory(CopyJob job, CopyStatistics stats, bool success)
        {
            // Without an end time from the statistics, the current time is used.
            // AverageTransferRate is divided by 1,048,576, so 52,428,800 bytes per second is
            // stored as 50.
            var entry = new JobHistoryEntry
            {
                StartTime = stats.StartTime,
                EndTime = stats.EndTime ?? DateTime.Now,
                JobName = job.DisplayName,
                SourcePath = job.SourcePath,
                DestinationPath = job.DestinationPath,
                Success = success,
                TotalFiles = stats.TotalFiles,
                CopiedFiles = stats.CopiedFiles,
                FailedFiles = stats.FailedFiles,
                TotalBytes = stats.TotalBytes,
                AverageSpeedMBps = stats.AverageTransferRate / (1024 * 1024),
                ErrorMessage = job.ErrorMessage
            };

            // Add to beginning of history
            JobHistory.Insert(0, entry);
            // Both lists get the same entry at the front, so they stay parallel.
            _appSettings.JobHistory.Insert(0, entry);

            // Trim old entries
            while (JobHistory.Count > _appSettings.MaxHistoryEntries)
            {
                // Removes from the end, the oldest entries, in both lists. With MaxHistoryEntries
                // at 100, the 101st entry drops the oldest one.
                JobHistory.RemoveAt(JobHistory.Count - 1);
                _appSettings.JobHistory.RemoveAt(_appSettings.JobHistory.Count - 1);
            }

            SaveAll();
        }

        // ============================================================
        // Post-Job Actions
        // ============================================================

        private async Task ExecutePostJobActionAsync(bool success)
        {
            // The property maps PostJobActionIndex again each time it is read.
            if (SelectedPostJobAction == PostJobAction.None)
                return;

            // With PostJobOnlyOnSuccess on, any outcome other than Completed stops here.
            if (PostJobOnlyOnSuccess && !success)
                return;

            // Confirm critical actions
            if (SelectedPostJobAction == PostJobAction.Shutdown ||
                SelectedPostJobAction == PostJobAction.Hibernate ||
                SelectedPostJobAction == PostJobAction.Sleep)
            {
                // Only shutdown, hibernate and sleep ask first. Yes cancels; No, which is also the
                // default button, goes on. The other actions run without asking.
                var result = MessageBox.Show(
                    "Der Kopiervorgang ist abgeschlossen.\n\n" +
                    $"Die Aktion '{SelectedPostJobAction}' wird in 30 Sekunden ausgeführt.\n\n" +
                    "Abbrechen?",
                    "Post-Job Aktion",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No,
                    MessageBoxOptions.DefaultDesktopOnly);

                if (result == MessageBoxResult.Yes)
                {
                    // Returns after calling CancelShutdown, so the action below is not executed.
                    SystemActions.CancelShutdown();
                    return;
                }
            }

            // The action follows one second after the confirmation, or after the run ends when no
            // confirmation is asked.
            await Task.Delay(1000); // Give user time to see completion message
            SystemActions.ExecutePostJobAction(SelectedPostJobAction, PostJobProgram, PostJobProgramArgs);
        }
    }
}
