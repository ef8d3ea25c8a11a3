using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Obnerio.Companion.Core;

public enum Phase { Stopped, Starting, ReadyToPair, Stopping }

/// <summary>
/// A snapshot of the session. RunDirectory outlives the run, so Diagnostics can show a failed
/// run's log.
/// </summary>
public sealed record SessionState(Phase Phase, string? Error = null, ConnectionInfo? Connection = null,
    string? RunDirectory = null)
{
    public bool Active => Phase != Phase.Stopped;
    // Only Stopping is busy, so a start that never gets ready can still be stopped.
    public bool Busy => Phase == Phase.Stopping;
}

public class BackendLauncher
{
    /// <summary>Starts the backend's companion run; its commands go to standard input.</summary>
    public Process Start(string backend, IReadOnlyList<string> arguments, string runDirectory)
    {
        var start = HelperJob.StartInfo(backend, arguments, runDirectory);
        start.RedirectStandardInput = true;
        start.StandardInputEncoding = new UTF8Encoding(false);
        return Process.Start(start) ?? throw new InvalidOperationException("The Obnerio backend could not be started.");
    }
}

/// <summary>One companion run of the backend at a time, from start through pairing to stop.</summary>
public sealed class CompanionSession(CompanionPaths paths, BackendLauncher launcher, Action<string> privateDirectory)
    : IDisposable
{
    private Process? backend;

    public event Action? Changed;

    public SessionState State { get; private set; } = new(Phase.Stopped);

    public Task StartAsync(StartOptions options)
    {
        if (State.Active) throw new InvalidOperationException("Companion is already running. Stop it before starting again.");
        var run = Path.Combine(paths.Runs,
            DateTime.Now.ToString("yyyyMMdd-HHmmss-", CultureInfo.InvariantCulture) + Guid.NewGuid().ToString("N")[..8]);
        List<string> arguments = ["--desktop-companion", "--run-dir", run, "--identity", paths.Identity,
            "--library", paths.Library,
            "--plugin", Required(options.Plugin, "Choose the installed Helix Stadium Native plug-in first.")];
        if (options.Resources is not null) arguments.AddRange(["--resources", options.Resources]);
        arguments.AddRange(options.Workflow == Workflow.Standalone
            ? ["--engine", paths.Engine]
            : ["--daw-insert", Required(options.WrapperDirectory, "Choose the Obnerio insert in your DAW first.")]);
        if (options.Method == ConnectionMethod.Wifi)
            arguments.AddRange(["--advertise", Required(options.AdvertiseAddress, "Choose the Wi-Fi or Ethernet adapter the tablet can reach.")]);
        else
            arguments.AddRange([
                "--usb", options.UsbKind switch
                {
                    UsbKind.AppleMobileDevice => "ios",
                    UsbKind.AndroidAdb => "android",
                    _ => throw new InvalidOperationException("Choose the tablet connected by cable first."),
                },
                "--usb-device", Required(options.UsbDeviceId, "Choose the tablet connected by cable first."),
                "--usb-port", (options.UsbLocalPort ?? throw new InvalidOperationException(
                    "No local port is free for the USB connection. Try again.")).ToString(CultureInfo.InvariantCulture)]);
        privateDirectory(run);
        backend = launcher.Start(paths.Backend, arguments, run);
        Set(new(Phase.Starting, RunDirectory: run));
        return Task.CompletedTask;
    }

    public async Task PollAsync()
    {
        if (backend is null || State.Phase is not (Phase.Starting or Phase.ReadyToPair)) return;
        if (backend.HasExited)
        {
            End($"The backend stopped unexpectedly (exit code {backend.ExitCode}). Open Diagnostics for its log.");
            return;
        }
        var document = Path.Combine(State.RunDirectory!, "connection.json");
        if (State.Phase != Phase.Starting || !File.Exists(document)) return;
        try { Set(State with { Phase = Phase.ReadyToPair, Connection = ConnectionInfo.Read(document) }); }
        catch (Exception error) when (error is InvalidDataException or JsonException)
        {
            await KillAsync(error.Message);
        }
    }

    /// <returns>False when the backend is still running after 10 s; Force Stop is then offered.</returns>
    public async Task<bool> StopAsync(bool force = false)
    {
        if (backend is null || !State.Active) return true;
        if (force)
        {
            await KillAsync(null);
            return true;
        }
        var phase = State.Phase;
        Set(State with { Phase = Phase.Stopping });
        // A backend that already left has closed its input; the wait below sees it exited.
        try { Send("stop"); }
        catch (IOException) { }
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try { await backend.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException)
        {
            Set(State with { Phase = phase });
            return false;
        }
        End(null);
        return true;
    }

    public void ShowEditor()
    {
        if (State.Phase != Phase.ReadyToPair)
            throw new InvalidOperationException("Wait until Companion is ready before showing the Native editor.");
        try { Send("show-editor"); }
        catch (IOException error)
        {
            throw new InvalidOperationException("The backend did not take the request. Open Diagnostics for its log.", error);
        }
    }

    public string ConnectionDetails(bool includeToken)
    {
        var connection = (State.Phase == Phase.ReadyToPair ? State.Connection : null)
            ?? throw new InvalidOperationException("Companion is not ready to pair.");
        var details = $"obnerio://connect?host={Uri.EscapeDataString(connection.Host)}&port={connection.Port}" +
            $"&instance={Uri.EscapeDataString(connection.InstanceId)}";
        return includeToken ? details + "&token=" + Uri.EscapeDataString(connection.PairingCode) : details;
    }

    public void Dispose()
    {
        if (backend is { HasExited: false }) backend.Kill(entireProcessTree: true);
        backend?.Dispose();
        backend = null;
    }

    private static string Required(string? value, string message) =>
        string.IsNullOrWhiteSpace(value) ? throw new InvalidOperationException(message) : value;

    private void Send(string command)
    {
        backend!.StandardInput.WriteLine(command);
        backend.StandardInput.Flush();
    }

    private async Task KillAsync(string? error)
    {
        // Stopping keeps the poll from reporting this exit as unexpected.
        Set(State with { Phase = Phase.Stopping });
        backend!.Kill(entireProcessTree: true);
        await backend.WaitForExitAsync();
        End(error);
    }

    private void End(string? error)
    {
        backend?.Dispose();
        backend = null;
        Set(new(Phase.Stopped, error, RunDirectory: State.RunDirectory));
    }

    private void Set(SessionState state)
    {
        State = state;
        Changed?.Invoke();
    }
}
