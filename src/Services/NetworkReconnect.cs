/*
 * Restores access to a network path on Windows through the mpr.dll connection functions. Reconnect
 * first checks reachability with IsPathAccessible and returns at once when the path already works.
 * Otherwise it takes the share root from a UNC path, or asks Windows which share a drive letter
 * points to, drops the old drive mapping and maps the share again. ReconnectWithRetry repeats that
 * sequence with a blocking pause between attempts. Each outcome comes back as a success flag with
 * a German message instead of an exception.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace cynotia.FileCopy.Services;

/// <summary>
/// Netzwerk-Reconnect mit Windows API
/// </summary>
public static class NetworkReconnect
{
    /// <summary>
    /// The sequential Unicode layout makes the eight fields marshal in the order and string
    /// encoding of the native resource record passed to WNetAddConnection2, so reordering the
    /// fields breaks the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NETRESOURCE
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        public string lpLocalName;
        public string lpRemoteName;
        public string lpComment;
        public string lpProvider;
    }

    private const int RESOURCETYPE_DISK = 0x00000001;
    private const int CONNECT_UPDATE_PROFILE = 0x00000001;

    [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(
        ref NETRESOURCE lpNetResource,
        string? lpPassword,
        string? lpUsername,
        int dwFlags);

    [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(
        string lpName,
        int dwFlags,
        bool fForce);

    [DllImport("mpr.dll", EntryPoint = "WNetGetConnection", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnection(
        string lpLocalName,
        System.Text.StringBuilder lpRemoteName,
        ref int lpnLength);

    /// <summary>
    /// Prüft ob ein Pfad erreichbar ist
    /// </summary>
    public static bool IsPathAccessible(string path)
    {
        try
        {
            // A UNC path counts as reachable as soon as it resolves to an existing folder or file.
            if (path.StartsWith(@"\\"))
            {
                // UNC-Pfad: Prüfe ob Share erreichbar
                return Directory.Exists(path) || File.Exists(path);
            }
            else if (path.Length >= 2 && char.IsLetter(path[0]) && path[1] == ':')
            {
                // Laufwerksbuchstabe: Prüfe ob Laufwerk gemappt und erreichbar
                var drive = new DriveInfo(path.Substring(0, 1));
                // Only the drive is checked, so "Z:\missing\dir" counts as reachable whenever Z:
                // is ready, even if that folder does not exist.
                return drive.IsReady;
            }
            return Directory.Exists(path) || File.Exists(path);
        }
        catch
        {
            // Any exception, such as one from a malformed path, reads as unreachable instead of
            // reaching the caller.
            return false;
        }
    }

    /// <summary>
    /// Versucht einen Netzwerkpfad neu zu verbinden
    /// </summary>
    public static (bool Success, string Message) Reconnect(string path, string? username = null, string? password = null)
    {
        try
        {
            if (IsPathAccessible(path))
            {
                return (true, "Pfad ist bereits erreichbar");
            }

            string? uncPath = null;
            string? driveLetter = null;

            if (path.StartsWith(@"\\"))
            {
                // UNC-Pfad analysieren: \\server\share\...
                var parts = path.TrimStart('\\').Split('\\');
                if (parts.Length >= 2)
                {
                    // Only server and share are kept, because a connection is made to a share and
                    // not to a subfolder. "\\srv\data\in\a.txt" splits into srv, data, in and
                    // a.txt and becomes "\\srv\data", while "\\srv" alone gives one part and is
                    // rejected.
                    uncPath = $@"\\{parts[0]}\{parts[1]}";
                }
                else
                {
                    return (false, "Ungültiger UNC-Pfad");
                }
            }
            else if (path.Length >= 2 && char.IsLetter(path[0]) && path[1] == ':')
            {
                // Laufwerksbuchstabe - versuche UNC-Pfad abzurufen
                driveLetter = path.Substring(0, 2);

                // The buffer has room for 260 characters. Its size is passed by reference so the
                // API can report the length it needs, and any nonzero code ends the attempt with
                // that code in the message.
                var sb = new System.Text.StringBuilder(260);
                int size = sb.Capacity;
                int result = WNetGetConnection(driveLetter, sb, ref size);

                if (result != 0)
                {
                    return (false, $"Konnte Remote-Pfad nicht ermitteln (Fehler {result})");
                }
                uncPath = sb.ToString();
            }
            else
            {
                return (false, "Kein Netzwerkpfad");
            }

            // Erst alte Verbindung trennen
            if (!string.IsNullOrEmpty(driveLetter))
            {
                // The old mapping is removed with force so the same letter can be mapped again.
                // Its return code is not checked, so remapping goes ahead even when there was
                // nothing to remove.
                WNetCancelConnection2(driveLetter, 0, true);
            }

            // Neue Verbindung herstellen
            var netResource = new NETRESOURCE
            {
                dwType = RESOURCETYPE_DISK,
                lpLocalName = driveLetter ?? string.Empty,
                lpRemoteName = uncPath
            };

            // CONNECT_UPDATE_PROFILE makes the mapping persistent in the user profile. Missing
            // credentials stay null, so the current user's login is used.
            int connectResult = WNetAddConnection2(
                ref netResource,
                password,
                username,
                CONNECT_UPDATE_PROFILE);

            // For a UNC path the resource has an empty local name, so success means the share is
            // connected without a drive letter.
            if (connectResult == 0)
            {
                return (true, "Verbunden mit " + uncPath);
            }
            else
            {
                // Win32Exception turns the returned Windows error code into the system's text for
                // that code.
                var errorMessage = new Win32Exception(connectResult).Message;
                return (false, "Verbindung fehlgeschlagen: " + errorMessage);
            }
        }
        catch (Exception ex)
        {
            // Unexpected exceptions also become a failure tuple, so callers get a result rather
            // than an exception.
            return (false, "Fehler: " + ex.Message);
        }
    }

    /// <summary>
    /// Versucht Reconnect mehrmals mit Wartezeit
    /// </summary>
    public static (bool Success, string Message) ReconnectWithRetry(
        string path,
        int maxRetries = 3,
        int delayMs = 2000,
        string? username = null,
        string? password = null)
    {
        // With the defaults this makes up to three attempts and sleeps 2000 ms only between them,
        // so a complete failure blocks the calling thread for at least 4 seconds. A maxRetries of
        // zero or less makes no attempt at all.
        for (int i = 0; i < maxRetries; i++)
        {
            var result = Reconnect(path, username, password);
            if (result.Success)
                return result;

            if (i < maxRetries - 1)
            {
                Thread.Sleep(delayMs);
            }
        }
        // The specific message of the last attempt is dropped, and only the attempt count is
        // reported.
        return (false, $"Verbindung nach {maxRetries} Versuchen fehlgeschlagen");
    }
}
