/*
 * Finds the repository's stubs folder once, when Install is first read, by walking up from the
 * test output directory through each parent.
 */
namespace Obnerio.Companion.Core.Tests;

/// <summary>The repository's stubs/ folder, laid out like an install folder.</summary>
internal static class Stubs
{
    public static readonly string Install = Find();

    private static string Find()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            var stubs = Path.Combine(folder.FullName, "stubs");
            // Only a stubs folder that contains Backend counts, so an unrelated stubs folder
            // higher up is skipped.
            if (Directory.Exists(Path.Combine(stubs, "Backend"))) return stubs;
        }
        throw new DirectoryNotFoundException("The repository's stubs folder was not found.");
    }
}
