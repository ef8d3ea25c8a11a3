using System.Windows;

namespace Obnerio.Companion.Wpf;

public static class WindowLayout
{
    /// <summary>Shrinks the window to fit the work area when it must, and centres it there.</summary>
    public static void FitInitialWorkArea(Window window)
    {
        var area = SystemParameters.WorkArea;
        window.Width = Math.Min(window.Width, area.Width);
        window.Height = Math.Min(window.Height, area.Height);
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = area.Left + (area.Width - window.Width) / 2;
        window.Top = area.Top + (area.Height - window.Height) / 2;
    }
}
