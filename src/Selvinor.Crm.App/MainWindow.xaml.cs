/*
 * Code-behind that only loads the main window's XAML; App sets its DataContext.
 */
using System.Windows;

namespace Selvinor.Crm.App;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
