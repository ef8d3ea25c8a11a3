using System.Text;
using Obnerio.Companion.Core;

namespace Obnerio.Companion.Core.Tests;

public sealed class ConnectionInfoTests : IDisposable
{
    private readonly string file = Path.GetTempFileName();

    public void Dispose() => File.Delete(file);

    private ConnectionInfo Read(string json)
    {
        File.WriteAllText(file, json);
        return ConnectionInfo.Read(file);
    }

    [Fact]
    public void ReadsPairingDocument()
    {
        var info = Read("""{"host":"127.0.0.1","port":5000,"pairingCode":"012345","instanceId":"a1","pid":42,"usbAvailable":true,"usbKind":"android"}""");
        Assert.Equal(new ConnectionInfo("127.0.0.1", 5000, "012345", "a1", 42, true, "android"), info);
    }

    [Theory]
    [InlineData("""{"host":"10.0.0.2","port":5000,"pairingCode":"012345","instanceId":"a1","pid":42,"usbAvailable":true,"usbKind":"ios"}""")]
    [InlineData("""{"host":"127.0.0.1","port":5000,"pairingCode":"012345","instanceId":"a1","pid":42,"usbAvailable":true,"usbKind":"serial"}""")]
    [InlineData("""{"host":"127.0.0.1","port":5000,"pairingCode":"012345","instanceId":"a1","pid":42,"usbKind":"ios"}""")]
    [InlineData("""{"host":"10.0.0.2","port":5000,"pairingCode":"12345","instanceId":"a1","pid":42}""")]
    [InlineData("""{"host":"10.0.0.2","port":5000,"pairingCode":"012345","instanceId":"a1","pid":1}""")]
    [InlineData("null")]
    public void RefusesInvalidConnection(string json) =>
        Assert.Throws<InvalidDataException>(() => Read(json));
}

public sealed class CompatibilityReportTests
{
    private const string Valid = """{"protocol":1,"platform":"windows","verified":false,"readOnly":true,"identityAvailable":true""";

    [Fact]
    public void ArgumentsOmitNullResourcesAndRefuseBlankOnes()
    {
        Assert.Equal(["--desktop-compatibility-report", "p"], CompatibilityReport.Arguments("p"));
        Assert.Equal(["--desktop-compatibility-report", "p", "--resources", "r"], CompatibilityReport.Arguments("p", "r"));
        Assert.Throws<InvalidOperationException>(() => CompatibilityReport.Arguments("p", " "));
        Assert.Throws<InvalidOperationException>(() => CompatibilityReport.Arguments(""));
    }

    [Fact]
    public void ParseRefusesFailedRunOversizedOutputAndOtherProtocol()
    {
        Assert.Throws<InvalidDataException>(() => CompatibilityReport.Parse(new(1, Valid + "}")));
        Assert.Throws<InvalidDataException>(() => CompatibilityReport.Parse(
            new(0, Valid + ",\"pad\":\"" + new string('x', 16 * 1024) + "\"}")));
        Assert.Throws<InvalidDataException>(() => CompatibilityReport.Parse(new(0, Valid.Replace("\"protocol\":1", "\"protocol\":2") + "}")));
        Assert.Throws<InvalidDataException>(() => CompatibilityReport.Parse(new(0, "{\"protocol\":1}")));
    }

    [Fact]
    public void ParseKeepsShortVersionOnly()
    {
        Assert.Equal("1.2", CompatibilityReport.Parse(new(0, Valid + ",\"version\":\"1.2\"}")).Version);
        var report = CompatibilityReport.Parse(new(0, Valid + ",\"version\":\"" + new string('9', 257) + "\"}"));
        Assert.Null(report.Version);
        Assert.True(report.IdentityAvailable);
    }
}

public sealed class UsbDevicesTests
{
    private static string List(params string[] ids) =>
        "[" + string.Join(",", ids.Select(id => $$"""{"id":"{{id}}","name":" Tab "}""")) + "]";

    [Fact]
    public void ParsesDevicesOfTheGivenKind()
    {
        var devices = UsbDevices.Parse(List("emulator-5554", "R5.CT_1"), UsbKind.AndroidAdb);
        Assert.Equal([new(UsbKind.AndroidAdb, "emulator-5554", "Tab"), new(UsbKind.AndroidAdb, "R5.CT_1", "Tab")], devices);
        Assert.Equal("Tab · Android", devices[0].Label);
        Assert.Equal("Tab · iPhone/iPad", UsbDevices.Parse(List("00008030-1A"), UsbKind.AppleMobileDevice)[0].Label);
    }

    [Fact]
    public void RefusesWholeListForOneBadEntry()
    {
        Assert.Throws<InvalidDataException>(() => UsbDevices.Parse(List("a", "a"), UsbKind.AndroidAdb));
        Assert.Throws<InvalidDataException>(() => UsbDevices.Parse(List("R5.CT"), UsbKind.AppleMobileDevice));
        Assert.Throws<InvalidDataException>(() => UsbDevices.Parse(
            List([.. Enumerable.Range(0, 33).Select(i => "d" + i)]), UsbKind.AndroidAdb));
    }
}

public sealed class FilesTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("obnerio-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ReadBoundedRefusesOversizedFilesAndLinks()
    {
        var file = Path.Combine(folder, "data");
        File.WriteAllBytes(file, new byte[11]);
        Assert.Equal(11, Files.ReadBounded(file, 11).Length);
        Assert.Throws<InvalidDataException>(() => Files.ReadBounded(file, 10));
        var link = Path.Combine(folder, "link");
        File.CreateSymbolicLink(link, file);
        Assert.Throws<IOException>(() => Files.ReadBounded(link, 100));
        Assert.Throws<FileNotFoundException>(() => Files.ReadBounded(Path.Combine(folder, "missing"), 10));
    }

    [Fact]
    public void SettingsRoundTripAsTheWindowWritesThem()
    {
        // MainWindow saves {"plugin": …} with AtomicJson and reads it with GetProperty("plugin").
        var settings = Path.Combine(folder, "settings.json");
        Files.AtomicJson(settings, new { plugin = "old" });
        Files.AtomicJson(settings, new { plugin = @"C:\VST3\Helix Stadium Native.vst3" });
        using var document = System.Text.Json.JsonDocument.Parse(Files.ReadBounded(settings, 16 * 1024));
        Assert.Equal(@"C:\VST3\Helix Stadium Native.vst3", document.RootElement.GetProperty("plugin").GetString());
        Assert.Equal(["settings.json"], Directory.GetFiles(folder).Select(Path.GetFileName));
    }
}

public sealed class InsertDiscoveryTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("obnerio-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void RequireNoLiveInsertRefusesAnInstalledBinaryInUse()
    {
        var binary = Path.Combine(folder, "Obnerio Native Research.vst3");
        InsertDiscovery.RequireNoLiveInsert(Path.Combine(folder, "instances"), binary);
        File.WriteAllBytes(binary, [1]);
        InsertDiscovery.RequireNoLiveInsert(Path.Combine(folder, "instances"), binary);
        using (new FileStream(binary, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var error = Assert.Throws<IOException>(() => InsertDiscovery.RequireNoLiveInsert(Path.Combine(folder, "instances"), binary));
            Assert.Contains("in use", error.Message);
        }
    }
}
