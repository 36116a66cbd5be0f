using System.Windows;
using Velopack;

// Le style par défaut de la Pastille est dans Themes/Generic.xaml.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Selvinor.Crm.App;

public static class Program
{
    /// <summary>Velopack d'abord (installation, mise à jour, désinstallation), puis la console.</summary>
    [STAThread]
    public static void Main()
    {
        // Must run first: Velopack handles its install, update and uninstall hooks here and can
        // end the process before the WPF app starts.
        VelopackApp.Build().Run();

        var app = new App();
        // Called by hand because Main is custom, so App.xaml resources load here.
        app.InitializeComponent();
        app.Run();
    }
}
