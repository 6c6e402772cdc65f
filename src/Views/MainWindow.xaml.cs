using System.Windows;

namespace cynotia.FileCopy.Views;

/// <summary>Hauptfenster; sein DataContext ist das MainViewModel.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
