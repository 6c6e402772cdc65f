using System.Net;
using System.Net.Mail;

namespace cynotia.FileCopy.Services;

/// <summary>
/// Sendet Benachrichtigungen per SMTP. Fehler werden als (false, Grund) zurückgegeben, nicht
/// geworfen.
/// </summary>
public static class EmailService
{
    public static Task<(bool Success, string Message)> SendTestAsync(
        string server, int port, bool useSsl, string username, string password, string from, string to)
    {
        return SendAsync(server, port, useSsl, username, password, from, to,
            "cynotia File Copy - Test-E-Mail",
            "Dies ist eine Test-E-Mail von cynotia File Copy. Die E-Mail-Einstellungen funktionieren.");
    }

    public static Task<(bool Success, string Message)> SendJobCompletedAsync(
        string server, int port, bool useSsl, string username, string password, string from, string to,
        string jobName, bool success, long totalFiles, long copiedFiles, long failedFiles, TimeSpan duration)
    {
        var outcome = success ? "erfolgreich abgeschlossen" : "mit Fehlern beendet";
        var body = string.Join(Environment.NewLine,
            $"Der Job '{jobName}' wurde {outcome}.",
            "",
            $"Dateien gesamt:  {totalFiles}",
            $"Kopiert:         {copiedFiles}",
            $"Fehlgeschlagen:  {failedFiles}",
            $"Dauer:           {duration:hh\\:mm\\:ss}");
        return SendAsync(server, port, useSsl, username, password, from, to,
            $"cynotia File Copy - Job '{jobName}' {outcome}", body);
    }

    private static async Task<(bool Success, string Message)> SendAsync(
        string server, int port, bool useSsl, string username, string password, string from, string to,
        string subject, string body)
    {
        try
        {
            using var message = new MailMessage(from, to, subject, body);
            using var client = new SmtpClient(server, port) { EnableSsl = useSsl };
            if (!string.IsNullOrEmpty(username))
            {
                client.Credentials = new NetworkCredential(username, password);
            }
            await client.SendMailAsync(message);
            return (true, "E-Mail gesendet");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
