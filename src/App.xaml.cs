using System.Windows;
using cynotia.FileCopy.ViewModels;
using cynotia.FileCopy.Views;

namespace cynotia.FileCopy;

/// <summary>
/// Programmstart: erstellt das MainViewModel und zeigt das Hauptfenster. Startargumente:
/// "--minimized" (Autostart), "--job NAME" (Batch-Modus: Job ausführen, dann beenden) oder ein
/// Ordnerpfad als Quelle (Explorer-Kontextmenü).
/// </summary>
public partial class App : Application
{
    private MainViewModel? _viewModel;

    private async void OnStartup(object sender, StartupEventArgs e)
    {
        _viewModel = new MainViewModel();
        var window = new MainWindow { DataContext = _viewModel };
        MainWindow = window;

        var args = e.Args;
        if (args.Contains("--minimized") || _viewModel.StartMinimized)
        {
            window.WindowState = WindowState.Minimized;
        }
        window.Show();

        var jobIndex = Array.IndexOf(args, "--job");
        if (jobIndex >= 0 && jobIndex + 1 < args.Length)
        {
            await _viewModel.RunJobByNameAsync(args[jobIndex + 1]);
            Shutdown();
        }
        else if (args.Length == 1 && !args[0].StartsWith("--"))
        {
            // The Explorer entry passes "%1" in quotes; for a drive root ("D:\") Windows turns the
            // closing quote into part of the argument.
            _viewModel.SetSourceFromExternal(args[0].TrimEnd('"'));
        }
    }

    private void OnExit(object sender, ExitEventArgs e)
    {
        _viewModel?.SaveAll();
    }
}
