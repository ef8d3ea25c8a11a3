/*
 * Finds an installed host plug-in bundle and its shared resource folder under the machine-wide
 * program folders. It also picks the plug-in path from a command-line override, a saved setting or
 * automatic discovery.
 */
namespace Obnerio.Companion.Core;

public static class NativePluginDiscovery
{
    private static readonly string[] Names =
        ["Helix Stadium Native (x64).vst3", "Helix Stadium Native.vst3"];
    private static readonly string[] CoreFiles =
    [
        "C63ModelCatalog.json",
        "P35ModelUIDefs.json",
        "P35Controls.json",
        Path.Combine("modeldefs", "c63md-0_0_0_0.bin")
    ];

    /// <summary>
    /// True only when the last path segment, after a trailing separator is dropped, matches one of
    /// the two bundle names ignoring case and exists as either a file or a directory.
    /// </summary>
    public static bool IsInstalled(string path)
    {
        return !string.IsNullOrWhiteSpace(path) &&
            Names.Contains(Path.GetFileName(Path.TrimEndingDirectorySeparator(path)), StringComparer.OrdinalIgnoreCase) &&
            (File.Exists(path) || Directory.Exists(path));
    }

    public static string? FindDefault(string? commonFiles = null)
    {
        commonFiles ??= Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
        if (string.IsNullOrWhiteSpace(commonFiles)) return null;
        var candidates = new[]
        {
            Path.Combine(commonFiles, "VST3", "Line 6"),
            Path.Combine(commonFiles, "VST3")
        };
        // The vendor subfolder is tried before the plain VST3 folder, and within each the x64 name
        // comes first. The first match wins.
        foreach (var directory in candidates)
        foreach (var name in Names)
        {
            var candidate = Path.Combine(directory, name);
            if (IsInstalled(candidate)) return candidate;
        }
        return null;
    }

    public static string? FindResources(string? programData = null)
    {
        programData ??= Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (string.IsNullOrWhiteSpace(programData)) return null;
        var candidate = Path.Combine(programData, "Line 6", "Helix Stadium Native", "res");
        // All four core files must exist, or null is returned.
        return CoreFiles.All(name => File.Exists(Path.Combine(candidate, name))) ? candidate : null;
    }

    /// <summary>
    /// A --plugin flag followed by a value overrides everything, and only its first occurrence is
    /// used. A trailing --plugin with no value is ignored. Without the flag, a non-blank saved path
    /// is used as is, and only a blank one triggers FindDefault.
    /// </summary>
    public static string? Select(string? saved, string[] args, string? commonFiles = null)
    {
        var automaticPath = string.IsNullOrWhiteSpace(saved) ? FindDefault(commonFiles) : saved;
        var index = Array.IndexOf(args, "--plugin");
        if (index < 0 || index + 1 >= args.Length) return automaticPath;
        return args[index + 1];
    }
}
