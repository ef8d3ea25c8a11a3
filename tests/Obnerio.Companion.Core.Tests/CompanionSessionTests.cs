using System.Diagnostics;
using Obnerio.Companion.Core;

namespace Obnerio.Companion.Core.Tests;

public sealed class CompanionSessionTests : IDisposable
{
    private readonly CompanionPaths paths = new(Stubs.Install, Directory.CreateTempSubdirectory("obnerio-").FullName);
    private readonly CompanionSession session;

    public CompanionSessionTests() =>
        session = new(paths, new BackendLauncher(), path => Directory.CreateDirectory(path));

    public void Dispose()
    {
        session.Dispose();
        Directory.Delete(paths.Data, true);
    }

    // The window polls every 500 ms; this waits a bounded time for the phase to leave Starting.
    private async Task Poll(Phase until)
    {
        for (var tries = 0; tries < 200 && session.State.Phase != until; tries++)
        {
            await session.PollAsync();
            await Task.Delay(50);
        }
        Assert.Equal(until, session.State.Phase);
    }

    [Fact]
    public async Task WifiSessionPairsShowsEditorAndStops()
    {
        var changes = 0;
        session.Changed += () => changes++;
        await session.StartAsync(new(Workflow.Standalone, "Native.vst3", AdvertiseAddress: "127.0.0.1"));
        Assert.Throws<InvalidOperationException>(() => session.ConnectionDetails(false));
        await Poll(Phase.ReadyToPair);
        var connection = session.State.Connection!;
        Assert.Matches("^[0-9]{6}$", connection.PairingCode);
        Assert.False(connection.UsbAvailable);
        var details = $"obnerio://connect?host=127.0.0.1&port={connection.Port}&instance={connection.InstanceId}";
        Assert.Equal(details, session.ConnectionDetails(includeToken: false));
        Assert.Equal(details + "&token=" + connection.PairingCode, session.ConnectionDetails(includeToken: true));
        session.ShowEditor();
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.StartAsync(new(Workflow.Standalone, "Native.vst3", AdvertiseAddress: "127.0.0.1")));
        Assert.True(await session.StopAsync());
        Assert.Equal(new SessionState(Phase.Stopped, RunDirectory: session.State.RunDirectory), session.State);
        Assert.Contains("Native's editor was requested.", File.ReadAllText(Path.Combine(session.State.RunDirectory!, "backend.log")));
        Assert.True(changes >= 4);
    }

    [Fact]
    public async Task UsbSessionReportsUsbConnection()
    {
        var port = UsbDevices.FreeLoopbackPort();
        await session.StartAsync(new(Workflow.Standalone, "Native.vst3", Method: ConnectionMethod.Usb,
            UsbKind: UsbKind.AndroidAdb, UsbDeviceId: "R5CT", UsbLocalPort: port));
        await Poll(Phase.ReadyToPair);
        var connection = session.State.Connection!;
        Assert.Equal(("127.0.0.1", port, true, "android"), (connection.Host, connection.Port, connection.UsbAvailable, connection.UsbKind));
        Assert.True(await session.StopAsync(force: true));
        Assert.Equal(Phase.Stopped, session.State.Phase);
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(connection.Pid));
    }

    [Fact]
    public async Task BackendKilledFromOutsideLeavesStoppedWithError()
    {
        await session.StartAsync(new(Workflow.Standalone, "Native.vst3", AdvertiseAddress: "127.0.0.1"));
        await Poll(Phase.ReadyToPair);
        Process.GetProcessById(session.State.Connection!.Pid).Kill();
        await Poll(Phase.Stopped);
        Assert.Contains("Diagnostics", session.State.Error);
        Assert.NotNull(session.State.RunDirectory);
    }

    [Fact]
    public async Task StartRefusesMissingOptions()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            session.StartAsync(new(Workflow.Daw, "Native.vst3", AdvertiseAddress: "127.0.0.1")));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            session.StartAsync(new(Workflow.Standalone, "Native.vst3", Method: ConnectionMethod.Usb, UsbKind: UsbKind.AndroidAdb)));
        Assert.Equal(new SessionState(Phase.Stopped), session.State);
        Assert.False(Directory.Exists(paths.Runs));
    }
}
