using Obnerio.Companion.Core;

namespace Obnerio.Companion.Core.Tests;

public sealed class ImportTransactionTests : IDisposable
{
    private readonly CompanionPaths paths = new(Stubs.Install, Directory.CreateTempSubdirectory("obnerio-").FullName);

    public void Dispose() => Directory.Delete(paths.Data, true);

    private string[] Presets(params string[] names) => [.. names.Select(name =>
    {
        var file = Path.Combine(paths.Data, name);
        File.WriteAllText(file, "preset " + name);
        return file;
    })];

    // As Import_Click does it: a private job folder, the transaction over it, then the helper.
    private async Task<ImportCompletion> Import(string[] files, bool cancel = false)
    {
        var job = Path.Combine(paths.Data, "Companion", "Import Jobs", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(job);
        var transaction = new ImportTransaction(job);
        using var helper = new HelperJob(paths.Backend,
            ["--desktop-import-presets", paths.Library, "--cancel-dir", job, .. files], paths.Data);
        var completion = helper.CompleteAsync();
        while (cancel && !completion.IsCompleted)
        {
            transaction.Refresh();
            if (transaction.CanCancel)
            {
                transaction.Cancel();
                break;
            }
            await Task.Delay(20);
        }
        return transaction.Completed(await completion);
    }

    [Fact]
    public async Task ImportsEveryPresetIntoTheLibrary()
    {
        Assert.Equal(new(ImportOutcome.Succeeded, 2), await Import(Presets("Clean.hsp", "Lead.hsp")));
        Assert.Equal(["Clean.hsp", "Lead.hsp"], Directory.GetFiles(paths.Library).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task CancelRollsTheBatchBack()
    {
        Assert.Equal(ImportOutcome.Cancelled, (await Import(Presets("A.hsp", "B.hsp", "C.hsp"), cancel: true)).Outcome);
        Assert.False(Directory.Exists(paths.Library));
    }

    [Fact]
    public async Task MissingFileImportsNothing()
    {
        var files = Presets("A.hsp");
        Assert.Equal(ImportOutcome.Unconfirmed, (await Import([.. files, Path.Combine(paths.Data, "gone.hsp")])).Outcome);
        Assert.False(Directory.Exists(paths.Library));
    }

    [Fact]
    public void CompletedTrustsOnlyTheHelpersConfirmation()
    {
        var transaction = new ImportTransaction(paths.Data);
        Assert.Equal(ImportOutcome.Unconfirmed, transaction.Completed(new(0, "Imported 2")).Outcome);
        Assert.Equal(ImportOutcome.Unconfirmed, transaction.Completed(new(1, """{"outcome":"succeeded","count":2}""")).Outcome);
        // Without this transaction's own Cancel, a cancelled outcome is not believed.
        Assert.Equal(ImportOutcome.Unconfirmed, transaction.Completed(new(0, """{"outcome":"cancelled","rolledBack":true}""")).Outcome);
        Assert.Throws<InvalidOperationException>(transaction.Cancel);
        File.WriteAllText(Path.Combine(paths.Data, "status.json"), "{}");
        Assert.Throws<KeyNotFoundException>(transaction.Refresh);
    }
}
