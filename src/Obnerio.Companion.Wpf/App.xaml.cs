using System.Windows;

namespace Obnerio.Companion.Wpf;

/// <summary>
/// Closing the window only hides it to the tray, so the program ends when Quit calls Shutdown.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The arguments reach NativePluginDiscovery.Select, so --plugin PATH chooses Native.
        new MainWindow(e.Args).Show();
    }
}
