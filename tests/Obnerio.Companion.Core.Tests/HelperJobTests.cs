using System.Diagnostics;
using Obnerio.Companion.Core;

namespace Obnerio.Companion.Core.Tests;

public sealed class HelperJobTests : IDisposable
{
    private readonly CompanionPaths paths = new(Stubs.Install, Directory.CreateTempSubdirectory("obnerio-").FullName);

    public void Dispose() => Directory.Delete(paths.Data, true);

    private async Task<HelperResult> Run(params string[] arguments)
    {
        using var helper = new HelperJob(paths.Backend, arguments, paths.Data);
        return await helper.CompleteAsync(TimeSpan.FromSeconds(12));
    }

    [Fact]
    public async Task UsbListsParseForTheirKindAndAMissingServiceFails()
    {
        File.WriteAllText(Path.Combine(paths.Data, "usb-apple.json"), """[{"id":"00008030-001A","name":"iPad"}]""");
        File.WriteAllText(Path.Combine(paths.Data, "usb-android.json"), """[{"id":"R5CT.1","name":"Tab S9"}]""");
        var apple = await Run("--desktop-list-usb");
        var android = await Run("--desktop-list-android-usb");
        Assert.Equal([new UsbDevice(UsbKind.AppleMobileDevice, "00008030-001A", "iPad")], UsbDevices.Parse(apple.Output, UsbKind.AppleMobileDevice));
        Assert.Equal([new UsbDevice(UsbKind.AndroidAdb, "R5CT.1", "Tab S9")], UsbDevices.Parse(android.Output, UsbKind.AndroidAdb));
        File.Delete(Path.Combine(paths.Data, "usb-android.json"));
        Assert.NotEqual(0, (await Run("--desktop-list-android-usb")).ExitCode);
    }

    [Fact]
    public async Task ResetRemovesNetworkIdentity()
    {
        Directory.CreateDirectory(paths.Identity);
        File.WriteAllText(Path.Combine(paths.Identity, "instance-id"), "old");
        var result = await Run("--desktop-reset-network-identity", paths.Identity);
        Assert.Equal(0, result.ExitCode);
        Assert.Contains("\"reset\": true", result.Output);
        Assert.False(Directory.Exists(paths.Identity));
    }

    [Fact]
    public async Task CompatibilityReportSaysWhetherNativeIsInstalled()
    {
        var native = Path.Combine(paths.Data, "Helix Stadium Native.vst3");
        Directory.CreateDirectory(Path.Combine(native, "Contents"));
        File.WriteAllText(Path.Combine(native, "Contents", "moduleinfo.json"), """{"Version":"1.0.2"}""");
        var report = CompatibilityReport.Parse(await Run([.. CompatibilityReport.Arguments(native, paths.Data)]));
        Assert.True(report.IdentityAvailable);
        Assert.Equal("1.0.2", report.Version);
        var missing = CompatibilityReport.Parse(await Run([.. CompatibilityReport.Arguments(native + "x")]));
        Assert.False(missing.IdentityAvailable);
    }

    [Fact]
    public async Task TimeoutKillsTheHelper()
    {
        using var helper = new HelperJob("/bin/sh", ["-c", "echo $$ > pid; exec sleep 30"], paths.Data);
        await Assert.ThrowsAsync<TimeoutException>(() => helper.CompleteAsync(TimeSpan.FromMilliseconds(500)));
        var pid = int.Parse(File.ReadAllText(Path.Combine(paths.Data, "pid")));
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
    }
}
