/*
 * A small WPF window that shows file-copy progress in the bottom-right corner of the screen's work
 * area. UpdateProgress and SetCompleted both run their changes through the window's Dispatcher, so
 * they can be called from any thread. Speed is shown in 1024-based units, and the ETA is shown as
 * h:mm:ss or mm:ss. On completion the window closes itself after three seconds.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace cynotia.FileCopy.Views;

public partial class ProgressPopup : Window
{
    public ProgressPopup()
    {
        InitializeComponent();
        // Position bottom-right
        var area = SystemParameters.WorkArea;
        // Uses the Width and Height the window already has, leaving a 20-pixel margin from the
        // work area's right and bottom edges.
        Left = area.Right - Width - 20;
        Top = area.Bottom - Height - 20;
    }

    public void UpdateProgress(double percent, string status, long speedBytesPerSec, long etaSeconds)
    {
        // Invoke blocks the caller until the UI thread has applied the update.
        Dispatcher.Invoke(() =>
        {
            ProgressBar.Value = percent;
            PercentText.Text = $"{percent:F0}%";
            StatusText.Text = status;

            // Speed
            if (speedBytesPerSec >= 1024L * 1024 * 1024)
                SpeedText.Text = $"{speedBytesPerSec / (1024.0 * 1024 * 1024):F1} GB/s";
            else if (speedBytesPerSec >= 1024 * 1024)
                SpeedText.Text = $"{speedBytesPerSec / (1024.0 * 1024):F1} MB/s";
            else if (speedBytesPerSec >= 1024)
                SpeedText.Text = $"{speedBytesPerSec / 1024.0:F1} KB/s";
            else
                SpeedText.Text = $"{speedBytesPerSec} B/s";

            // ETA
            if (etaSeconds > 0)
            {
                var ts = TimeSpan.FromSeconds(etaSeconds);
                // For example, 3725 seconds shows "ETA: 1:02:05". Hours come from TotalHours, so
                // an ETA past 24 hours does not wrap.
                if (ts.TotalHours >= 1)
                    EtaText.Text = $"ETA: {(int)ts.TotalHours}:{ts.Minutes:D2}:{ts.Seconds:D2}";
                else
                    EtaText.Text = $"ETA: {ts.Minutes:D2}:{ts.Seconds:D2}";
            }
            else
            {
                EtaText.Text = "ETA: --:--";
            }
        });
    }

    public void SetCompleted(bool success, string message)
    {
        Dispatcher.Invoke(() =>
        {
            ProgressBar.Value = 100;
            PercentText.Text = success ? "✓" : "✗";
            StatusText.Text = message;
            SpeedText.Text = "";
            EtaText.Text = success ? "Fertig!" : "Fehler";

            // Auto-close after 3 seconds
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // Stopping the timer first keeps it from ticking again before the window closes.
            timer.Tick += (s, e) => { timer.Stop(); Close(); };
            timer.Start();
        });
    }
}
