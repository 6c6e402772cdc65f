using Microsoft.Win32;

namespace cynotia.FileCopy.Services;

/// <summary>
/// Kontextmenü-Eintrag für Ordner im Explorer (nur für den aktuellen Benutzer). Der Eintrag
/// startet das Programm mit dem gewählten Ordner als einzigem Argument, in Anführungszeichen.
/// </summary>
public static class ExplorerIntegration
{
    private const string MenuKey = @"Software\Classes\Directory\shell\cynotiaFileCopy";

    public static bool Install()
    {
        try
        {
            var exePath = Environment.ProcessPath;
            if (exePath == null) return false;

            using var key = Registry.CurrentUser.CreateSubKey(MenuKey);
            key.SetValue("", "Mit cynotia File Copy kopieren");
            key.SetValue("Icon", exePath);
            using var command = key.CreateSubKey("command");
            command.SetValue("", $"\"{exePath}\" \"%1\"");
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void Uninstall()
    {
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(MenuKey, false);
        }
        catch { }
    }

    public static bool IsInstalled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(MenuKey + @"\command");
            return key != null;
        }
        catch
        {
            return false;
        }
    }
}
