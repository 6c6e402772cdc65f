/*
 * Holds one copy or sync job's settings and run state as an observable object. The
 * CommunityToolkit generator turns each [ObservableProperty] field into a public property that
 * raises PropertyChanged. NotifyPropertyChangedFor also re-raises the derived display texts when
 * one of their inputs changes. The expression-bodied properties build German UI strings from the
 * current field values.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;

namespace cynotia.FileCopy.Models;

/// <summary>Ein konfigurierter Kopier-/Sync-Job.</summary>
public partial class CopyJob : ObservableObject
{
    /// <summary>
    /// Each new instance gets a fresh Guid unless something assigns another one.
    /// </summary>
    [ObservableProperty] private Guid _id  = Guid.NewGuid();
    /// <summary>
    /// A change here or to SourcePath also notifies DisplayName, since it is built from both.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    [ObservableProperty] private string _name = string.Empty;
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    [ObservableProperty] private string _sourcePath = string.Empty;
    [ObservableProperty] private string _destinationPath = string.Empty;
    /// <summary>
    /// A change to Mode also notifies ModeText.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(ModeText))]
    [ObservableProperty] private JobMode _mode;
    [ObservableProperty] private JobStatus _status;

    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _statusText = "Wartend";

    [ObservableProperty] private bool _isSelected;
    /// <summary>
    /// IsScheduled, ScheduledTime and RepeatMode all feed ScheduleText, so each of them notifies
    /// it.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(ScheduleText))]
    [ObservableProperty] private bool _isScheduled;
    [NotifyPropertyChangedFor(nameof(ScheduleText))]
    [ObservableProperty] private DateTime _scheduledTime = DateTime.Now.AddHours(1);
    [NotifyPropertyChangedFor(nameof(ScheduleText))]
    [ObservableProperty] private ScheduleRepeat _repeatMode;

    [ObservableProperty] private long _totalFiles;
    [ObservableProperty] private long _copiedFiles;
    [ObservableProperty] private long _failedFiles;

    [ObservableProperty] private DateTime? _lastRun;
    [ObservableProperty] private string _lastRunText = "Noch nie";
    [ObservableProperty] private string? _errorMessage;

    // Nach-Job-Aktion
    [ObservableProperty] private PostJobAction _postJobAction;
    /// <summary>
    /// Defaults to true.
    /// </summary>
    [ObservableProperty] private bool _postJobOnlyOnSuccess = true;
    [ObservableProperty] private string _postJobProgram = string.Empty;
    [ObservableProperty] private string _postJobProgramArgs = string.Empty;

    // Erweiterte Optionen
    [ObservableProperty] private int _parallelFiles = 1;
    [ObservableProperty] private bool _useVSS;
    [ObservableProperty] private bool _verifyAfterCopy;

    /// <summary>
    /// With Name empty, this takes the last path segment, so "C:\Data\Fotos" gives "Fotos", while a
    /// trailing separator such as "C:\Data\" gives an empty string.
    /// </summary>
    public string DisplayName => !string.IsNullOrEmpty(Name) ? Name : Path.GetFileName(SourcePath);

    public string ModeText => Mode switch
    {
        JobMode.Copy   => "Kopieren",
        JobMode.Sync   => "Synchronisieren",
        JobMode.Mirror => "Spiegeln",
        _              => "Unbekannt"
    };

    public string ScheduleText
    {
        get
        {
            // When the job is not scheduled, the repeat mode and time are ignored.
            if (!IsScheduled) return "Manuell";
            string t = ScheduledTime.ToString("HH:mm");
            // For example, Weekly on a Monday at 14:30 gives the day name in the current culture
            // followed by "14:30".
            return RepeatMode switch
            {
                ScheduleRepeat.Once    => $"Einmalig: {ScheduledTime:dd.MM.yyyy HH:mm}",
                ScheduleRepeat.Daily   => $"Täglich um {t}",
                ScheduleRepeat.Weekly  => $"Wöchentlich: {ScheduledTime:dddd} {t}",
                ScheduleRepeat.Monthly => $"Monatlich: {ScheduledTime:dd}. um {t}",
                _                      => "Unbekannt"
            };
        }
    }

    /// <summary>
    /// For RunProgram, only the file name of PostJobProgram is shown, without its folder.
    /// </summary>
    public string PostJobActionText => PostJobAction switch
    {
        PostJobAction.None             => "Keine",
        PostJobAction.Shutdown         => "Herunterfahren",
        PostJobAction.Hibernate        => "Ruhezustand",
        PostJobAction.Sleep            => "Standby",
        PostJobAction.LogOff           => "Abmelden",
        PostJobAction.LockWorkstation  => "Sperren",
        PostJobAction.RunProgram       => "Programm: " + Path.GetFileName(PostJobProgram),
        _                              => "?"
    };
}
