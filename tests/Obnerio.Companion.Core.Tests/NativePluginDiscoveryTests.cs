/*
 * Tests for NativePluginDiscovery run against a fresh temporary folder that each test instance
 * creates and Dispose deletes recursively. Each test builds its own folder tree with Make and
 * passes that temp root as the search base. The tests cover picking a plugin from an argument, a
 * saved value or a default, the order in which default names are tried, the files that resources
 * require, and which names count as installed.
 */
using Obnerio.Companion.Core;

namespace Obnerio.Companion.Core.Tests;

public sealed class NativePluginDiscoveryTests : IDisposable
{
    private readonly string common = Directory.CreateTempSubdirectory("obnerio-").FullName;

    public void Dispose() => Directory.Delete(common, true);

    private string Make(params string[] parts)
    {
        // The parts are spread after the root, so one call creates every nested folder and returns
        // the deepest path.
        var path = Path.Combine([common, .. parts]);
        Directory.CreateDirectory(path);
        return path;
    }

    [Fact]
    public void SelectPrefersPluginArgumentThenSavedThenDefault()
    {
        var installed = Make("VST3", "Helix Stadium Native.vst3");
        Assert.Equal("given", NativePluginDiscovery.Select("saved", ["--plugin", "given"], common));
        // A trailing --plugin without a value does not override anything.
        Assert.Equal("saved", NativePluginDiscovery.Select("saved", ["--plugin"], common));
        // A whitespace-only saved value is passed over, so selection falls through to the default
        // found under VST3.
        Assert.Equal(installed, NativePluginDiscovery.Select(" ", ["--plugin"], common));
    }

    [Fact]
    public void FindDefaultTriesVendorFolderAndX64NameFirst()
    {
        Make("VST3", "Helix Stadium Native (x64).vst3");
        var plain = Make("VST3", "Line 6", "Helix Stadium Native.vst3");
        // The plain name in the vendor folder beats an x64 name directly under VST3, and an x64
        // name in the vendor folder beats both.
        Assert.Equal(plain, NativePluginDiscovery.FindDefault(common));
        var x64 = Make("VST3", "Line 6", "Helix Stadium Native (x64).vst3");
        Assert.Equal(x64, NativePluginDiscovery.FindDefault(common));
        // A root that does not exist yields null instead of an exception.
        Assert.Null(NativePluginDiscovery.FindDefault(Path.Combine(common, "missing")));
    }

    [Fact]
    public void FindResourcesNeedsEveryCoreFile()
    {
        var res = Make("Line 6", "Helix Stadium Native", "res", "modeldefs");
        // Make returned the modeldefs path, so step up one level to put the JSON files beside the
        // modeldefs folder.
        res = Path.GetDirectoryName(res)!;
        foreach (var name in new[] { "C63ModelCatalog.json", "P35ModelUIDefs.json", "P35Controls.json" })
            File.WriteAllText(Path.Combine(res, name), "{}");
        // The three JSON files alone are not enough, because a model definition binary in
        // modeldefs is also required.
        Assert.Null(NativePluginDiscovery.FindResources(common));
        File.WriteAllText(Path.Combine(res, "modeldefs", "c63md-0_0_0_0.bin"), "");
        Assert.Equal(res, NativePluginDiscovery.FindResources(common));
    }

    [Fact]
    public void IsInstalledTakesOnlyNativeNamesAsFileOrFolder()
    {
        var bundle = Make("Helix Stadium Native.vst3");
        var file = Path.Combine(common, "Helix Stadium Native (x64).vst3");
        File.WriteAllText(file, "");
        var other = Make("Helix Native.vst3");
        // A trailing separator on a bundle folder still counts, and so does a plain file with the
        // x64 name.
        Assert.True(NativePluginDiscovery.IsInstalled(bundle + Path.DirectorySeparatorChar));
        Assert.True(NativePluginDiscovery.IsInstalled(file));
        Assert.False(NativePluginDiscovery.IsInstalled(other));
        // The right name at a path that does not exist is rejected.
        Assert.False(NativePluginDiscovery.IsInstalled(Path.Combine(common, "x", "Helix Stadium Native.vst3")));
    }
}
