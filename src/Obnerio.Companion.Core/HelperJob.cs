using System.Diagnostics;
using System.Text;

namespace Obnerio.Companion.Core;

/// <summary>What one run of a backend helper returned: its exit code and standard output.</summary>
public sealed record HelperResult(int ExitCode, string Output);

/// <summary>One run of the backend as a helper, started by the constructor.</summary>
public sealed class HelperJob : IDisposable
{
    private readonly Process process;
    private readonly Task<string> output;

    public HelperJob(string backend, IReadOnlyList<string> arguments, string workingDirectory)
    {
        var start = StartInfo(backend, arguments, workingDirectory);
        start.RedirectStandardOutput = true;
        start.StandardOutputEncoding = new UTF8Encoding(false);
        process = Process.Start(start) ?? throw new InvalidOperationException("The Obnerio backend could not be started.");
        // Reading starts at once, so a helper that prints much never blocks on a full pipe.
        output = process.StandardOutput.ReadToEndAsync();
    }

    /// <exception cref="TimeoutException">The helper outlived timeout; it has been killed.</exception>
    public async Task<HelperResult> CompleteAsync(TimeSpan? timeout = null)
    {
        using var limit = new CancellationTokenSource(timeout ?? Timeout.InfiniteTimeSpan);
        try { await process.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
            throw new TimeoutException("The Obnerio backend did not answer in time.");
        }
        return new(process.ExitCode, await output);
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(entireProcessTree: true);
        process.Dispose();
    }

    /// <summary>How every backend run starts, as a helper here or as a companion run in BackendLauncher.</summary>
    internal static ProcessStartInfo StartInfo(string backend, IReadOnlyList<string> arguments, string workingDirectory)
    {
        var start = new ProcessStartInfo(backend)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return start;
    }
}
