using System.Windows;
using cynotia.FileCopy.ViewModels;
using cynotia.FileCopy.Views;

namespace cynotia.FileCopy;

/// <summary>Programmstart: erstellt das MainViewModel und zeigt das Hauptfenster.</summary>
public partial class App : Application
{
    private void OnStartup(object sender, StartupEventArgs e)
    {
        var viewModel = new MainViewModel();
        var window = new MainWindow { DataContext = viewModel };
        MainWindow = window;
        window.Show();
    }
}
