using System.Text.Json;

namespace Obnerio.Companion.Core;

public enum ImportOutcome { Succeeded, Cancelled, Unconfirmed }

public sealed record ImportCompletion(ImportOutcome Outcome, int Count);

/// <summary>
/// One import batch, seen through its private job folder: the helper keeps status.json there and
/// looks for a file named cancel.
/// </summary>
public sealed class ImportTransaction(string directory)
{
    private bool cancelSent;

    public bool CanCancel { get; private set; }

    /// <remarks>A malformed status.json throws JsonException, KeyNotFoundException or InvalidOperationException.</remarks>
    public void Refresh()
    {
        var status = Path.Combine(directory, "status.json");
        // The helper has not written its first status yet.
        if (!File.Exists(status)) return;
        using var document = JsonDocument.Parse(Files.ReadBounded(status, 4096));
        CanCancel = document.RootElement.GetProperty("canCancel").GetBoolean();
    }

    public void Cancel()
    {
        if (!CanCancel) throw new InvalidOperationException("The import can no longer be cancelled.");
        File.WriteAllBytes(Path.Combine(directory, "cancel"), []);
        cancelSent = true;
        CanCancel = false;
    }

    /// <summary>Only an outcome that the helper confirms is trusted; anything else is Unconfirmed.</summary>
    public ImportCompletion Completed(HelperResult result)
    {
        try
        {
            using var document = JsonDocument.Parse(result.Output);
            var root = document.RootElement;
            var outcome = root.GetProperty("outcome").GetString();
            if (result.ExitCode == 0 && outcome == "succeeded")
                return new(ImportOutcome.Succeeded, root.GetProperty("count").GetInt32());
            if (cancelSent && outcome == "cancelled" && root.GetProperty("rolledBack").ValueKind == JsonValueKind.True)
                return new(ImportOutcome.Cancelled, 0);
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException
            or InvalidOperationException or FormatException)
        {
        }
        return new(ImportOutcome.Unconfirmed, 0);
    }
}
