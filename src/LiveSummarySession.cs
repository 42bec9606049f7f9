namespace QUAVARIO;

/// <summary>Lässt höchstens eine Live-Auswertung gleichzeitig laufen; unveränderter Text wird nicht erneut gestartet.</summary>
public sealed class LiveSummarySession
{
    private readonly Func<string, CancellationToken, Task<ReportSections>> generate;
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Holds the most recent run; a new one starts only after it has completed.
    /// </summary>
    private Task<ReportSections>? pending;
    private string lastAttempt = "";
    private bool stopped;

    public LiveSummarySession(Func<string, CancellationToken, Task<ReportSections>> generate) =>
        this.generate = generate;

    /// <summary>Startet eine Auswertung für neuen, nicht leeren Text. Parallele Aufrufe ändern nichts.</summary>
    public Task<ReportSections?> TryUpdateAsync(string text)
    {
        // Identical text is not re-run even if the earlier attempt failed, because lastAttempt is
        // set before the run starts.
        if (stopped || pending is { IsCompleted: false } || string.IsNullOrWhiteSpace(text) || text == lastAttempt)
            return Task.FromResult<ReportSections?>(null);
        lastAttempt = text;
        pending = GenerateAsync(text);
        return pending;
    }

    /// <summary>Bricht eine laufende Auswertung ab und wartet auf ihr Ende; danach wird keine weitere gestartet.</summary>
    public async Task StopAsync()
    {
        if (stopped)
            return;
        stopped = true;
        cancellation.Cancel();
        try
        {
            if (pending != null)
                await pending;
        }
        catch
        {
        }
        finally
        {
            cancellation.Dispose();
        }
    }

    private async Task<ReportSections?> GenerateAsync(string text)
    {
        try
        {
            var generated = await generate(text, cancellation.Token);
            // A result that arrives after StopAsync is discarded.
            return stopped ? null : generated;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return null;
        }
    }
}
