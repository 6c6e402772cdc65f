/*
 * Carries out the action chosen for the end of a job. ExecutePostJobAction maps a PostJobAction to
 * shutdown, hibernate, sleep, log-off, lock or launching a program, using shutdown.exe, native
 * Windows calls or the shell. It also adds or removes a per-user Run registry entry for starting
 * at logon and reports whether that entry exists.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using cynotia.FileCopy.Models;

namespace cynotia.FileCopy.Services;

/// <summary>
/// System-level actions like shutdown, sleep, etc.
/// </summary>
public static class SystemActions
{
    [DllImport("user32.dll")]
    private static extern bool LockWorkStation();

    [DllImport("powrprof.dll", SetLastError = true)]
    private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

    /// <summary>
    /// Any value not listed does nothing. program and args are used only for RunProgram.
    /// </summary>
    public static void ExecutePostJobAction(PostJobAction action, string program = "", string args = "")
    {
        switch (action)
        {
            case PostJobAction.Shutdown:
                Shutdown();
                break;
            case PostJobAction.Hibernate:
                Hibernate();
                break;
            case PostJobAction.Sleep:
                Sleep();
                break;
            case PostJobAction.LogOff:
                LogOff();
                break;
            case PostJobAction.LockWorkstation:
                Lock();
                break;
            case PostJobAction.RunProgram:
                RunProgram(program, args);
                break;
        }
    }

    public static void Shutdown(int delaySeconds = 30)
    {
        // The shutdown is scheduled after the delay rather than run at once. During that time
        // CancelShutdown can still abort it with /a.
        Process.Start(new ProcessStartInfo
        {
            FileName = "shutdown.exe",
            Arguments = $"/s /t {delaySeconds} /c \"cynotia File Copy: Kopiervorgang abgeschlossen. Computer wird heruntergefahren.\"",
            CreateNoWindow = true,
            UseShellExecute = false
        });
    }

    public static void CancelShutdown()
    {
        var psi = new ProcessStartInfo
        {
            FileName = "shutdown.exe",
            Arguments = "/a",
            CreateNoWindow = true,
            UseShellExecute = false
        };
        // Failing to start shutdown.exe is ignored here, unlike in Shutdown and LogOff.
        try { Process.Start(psi); } catch { }
    }

    public static void Hibernate()
    {
        // The return value is ignored, so a failed suspend passes silently.
        SetSuspendState(true, false, false);
    }

    public static void Sleep()
    {
        SetSuspendState(false, false, false);
    }

    public static void LogOff()
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "shutdown.exe",
            Arguments = "/l",
            CreateNoWindow = true,
            UseShellExecute = false
        });
    }

    public static void Lock()
    {
        LockWorkStation();
    }

    public static void RunProgram(string path, string arguments = "")
    {
        // A blank path quietly does nothing.
        if (string.IsNullOrWhiteSpace(path)) return;

        // Shell execute lets the path be a document or other target that opens in its associated
        // program.
        Process.Start(new ProcessStartInfo
        {
            FileName = path,
            Arguments = arguments,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Sets the application to start with Windows.
    /// </summary>
    public static void SetAutoStart(bool enable)
    {
        try
        {
            // The Run key is opened with write access because values are set or deleted.
            var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);

            if (key == null) return;

            if (enable)
            {
                var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                if (exePath != null)
                {
                    // The quoted executable path is stored with a --minimized argument.
                    key.SetValue("mc4FileCopy", $"\"{exePath}\" --minimized");
                }
            }
            else
            {
                // Passing false avoids an exception when the value is already absent.
                key.DeleteValue("mc4FileCopy", false);
            }
            key.Close();
        }
        catch { }
    }

    public static bool IsAutoStartEnabled()
    {
        try
        {
            var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false);

            if (key == null) return false;

            // Only the value's presence is checked, not whether it points at this executable.
            var value = key.GetValue("mc4FileCopy");
            key.Close();
            return value != null;
        }
        catch { return false; }
    }
}
