using System.IO;
using System.Windows;
using Obnerio.Companion.Core;

namespace Obnerio.Companion.Wpf;

public static class PluginInstaller
{
    private const string Bundle = "Obnerio Native Research.vst3";

    /// <summary>Copies the DAW plug-in bundle into this account's VST3 folder.</summary>
    public static void Install(string wrapper, string data, Window owner)
    {
        if (!Directory.Exists(wrapper)) throw new IOException(
            "The DAW plug-in is missing from this installation. Install the complete preview package.");
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "Common", "VST3");
        var installed = Path.Combine(folder, Bundle);
        // The bundle is staged under the data folder first, so a failed copy never leaves half a
        // plug-in where a DAW scans.
        var staging = Path.Combine(data, "Companion", "Plug-in Staging", Guid.NewGuid().ToString("N"));
        try
        {
            Copy(wrapper, staging);
            Directory.CreateDirectory(folder);
            if (Directory.Exists(installed))
            {
                InsertDiscovery.RequireNoLiveInsert(new CompanionPaths(AppContext.BaseDirectory, data).WrapperInstances,
                    Path.Combine(installed, "Contents", "x86_64-win", Bundle));
                Directory.Delete(installed, true);
            }
            Directory.Move(staging, installed);
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
        MessageBox.Show(owner, "Obnerio’s DAW plug-in was installed in this VST3 folder:\n" + folder,
            "DAW plug-in installed", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private static void Copy(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        foreach (var directory in Directory.EnumerateDirectories(source))
            Copy(directory, Path.Combine(target, Path.GetFileName(directory)));
    }
}
