using System.IO;
using System.Text.Json;
using cynotia.FileCopy.Models;

namespace cynotia.FileCopy.Services;

/// <summary>
/// Speichert Einstellungen und Jobs als JSON im Anwendungsdatenordner des Benutzers. Eine
/// fehlende oder unlesbare Datei lädt als Vorgabe bzw. ohne Jobs.
/// </summary>
public static class JobStorage
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "cynotia FileCopy");

    private static string SettingsFile => Path.Combine(DataFolder, "settings.json");
    private static string JobsFile => Path.Combine(DataFolder, "jobs.json");

    public static AppSettings LoadSettings() => Load<AppSettings>(SettingsFile) ?? new AppSettings();

    public static void SaveSettings(AppSettings settings) => Save(SettingsFile, settings);

    public static List<CopyJob> LoadJobs() =>
        Load<List<JobData>>(JobsFile)?.Select(j => j.ToCopyJob()).ToList() ?? new List<CopyJob>();

    public static void SaveJobs(IEnumerable<CopyJob> jobs) =>
        Save(JobsFile, jobs.Select(JobData.FromCopyJob).ToList());

    private static T? Load<T>(string file) where T : class
    {
        try
        {
            return File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file)) : null;
        }
        catch
        {
            return null;
        }
    }

    private static void Save<T>(string file, T value)
    {
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(file, JsonSerializer.Serialize(value, Options));
    }
}
