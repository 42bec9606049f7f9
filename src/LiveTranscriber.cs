/*
 * Transcribes a live 44.1 kHz 16-bit mono byte stream locally with Whisper while recording
 * continues. AddAudio appends bytes to a shared backlog under gate and wakes the background worker
 * after every two seconds of new audio. The worker takes at most ten seconds from the front,
 * resamples them to 16 kHz, recognises them and reports the committed text plus the still-open
 * window. The open window is recognised again on each wake until it reaches ten seconds or
 * recording ends; only then is it committed and removed from the backlog. CompleteAsync must be
 * awaited to flush the rest, while DisposeAsync cancels instead.
 */
using System.Text;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Whisper.net;

namespace QUAVARIO;

/// <summary>Laufende lokale Erkennung eines 16-Bit-Mono-Stroms mit 44,1 kHz.</summary>
public sealed class LiveTranscriber : ILiveTranscriber, IAsyncDisposable
{
    /// <summary>
    /// 44,100 samples × 2 bytes make one second of audio, and every threshold below is a multiple
    /// of it.
    /// </summary>
    private const int BytesPerSecond = 88_200;
    private readonly object gate = new();
    private readonly List<byte> pending = new();
    private readonly Task worker;
    /// <summary>
    /// With a capacity of 1, any number of wakes collapse into a single pending signal.
    /// </summary>
    private readonly SemaphoreSlim signal = new(0, 1);
    private readonly CancellationTokenSource cancellation = new();
    private readonly IProgress<string> text;
    private readonly IProgress<string> status;
    /// <summary>
    /// Set once recording has ended or the backlog has overflowed; it is read and written under
    /// gate.
    /// </summary>
    private bool completed;
    /// <summary>
    /// Counts the bytes added since the last wake.
    /// </summary>
    private int sinceUpdate;
    private readonly string medicationPrompt;

    public bool CompletedSuccessfully { get; private set; }

    public LiveTranscriber(IProgress<string> text, IProgress<string> status, string medicationPrompt = "")
    {
        this.text = text;
        this.status = status;
        this.medicationPrompt = MedicationVocabulary.BuildPrompt(medicationPrompt);
        // The worker starts at once, so audio arriving while the model loads simply accumulates,
        // subject to the 60-second limit.
        worker = Task.Run(RunAsync);
    }

    public void AddAudio(byte[] buffer, int count)
    {
        lock (gate)
        {
            // After completion or a worker failure, further audio is dropped silently.
            if (completed || worker.IsCompleted)
                return;
            // More than 60 seconds (5,292,000 bytes) of unprocessed audio means recognition cannot
            // keep up. The worker is then cancelled rather than letting the backlog grow further.
            if (pending.Count + count > BytesPerSecond * 60)
            {
                completed = true;
                cancellation.Cancel();
                status.Report("Live-Erkennung zu langsam. Aufnahme bleibt erhalten; keine automatische Auswertung des unvollständigen Textes.");
                return;
            }
            for (var i = 0; i < count; i++) pending.Add(buffer[i]);
            sinceUpdate += count;
            // Wakes the worker every 176,400 bytes, which is two seconds of audio.
            if (sinceUpdate >= BytesPerSecond * 2) { sinceUpdate = 0; Wake(); }
        }
    }

    public async Task CompleteAsync()
    {
        // Waking after setting completed lets the worker flush the remaining backlog and then
        // leave its loop.
        lock (gate) { completed = true; Wake(); }
        await worker.ConfigureAwait(false);
    }

    private void Wake()
    {
        // Releasing beyond the maximum count would throw, so a signal is added only when none is
        // waiting.
        if (signal.CurrentCount == 0)
            signal.Release();
    }

    private async Task RunAsync()
    {
        var token = cancellation.Token;
        try
        {
            await LocalTranscriber.EnsureModelAsync(status, token, false).ConfigureAwait(false);
            status.Report("Lokale Live-Erkennung wird vorbereitet …");
            WhisperFactory factory;
            WhisperProcessor processor;
            // The model is loaded inside a WhisperAccess slot, and the factory is disposed if
            // building the processor fails.
            using (await WhisperAccess.EnterAsync(token).ConfigureAwait(false))
            {
                factory = WhisperFactory.FromPath(LocalTranscriber.ModelPath);
                try
                {
                    processor = factory.CreateBuilder()
                        .WithLanguage("de")
                        .WithPrompt(medicationPrompt)
                        .WithNoContext()
                        .WithThreads(Math.Clamp(Environment.ProcessorCount / 2, 1, 8))
                        .Build();
                }
                catch
                {
                    factory.Dispose();
                    throw;
                }
            }
            try
            {
                var result = new StringBuilder();
                while (true)
                {
                    await signal.WaitAsync(token).ConfigureAwait(false);
                    byte[] chunk;
                    bool finalChunk;
                    lock (gate)
                    {
                        // An empty backlog ends the loop only once recording is complete;
                        // otherwise the worker waits for the next wake.
                        if (pending.Count == 0)
                        {
                            if (completed) break;
                            continue;
                        }
                        var length = Math.Min(pending.Count, BytesPerSecond * 10);
                        chunk = pending.GetRange(0, length).ToArray();
                        // The window is copied, not removed. It becomes final once recording has
                        // ended or it holds a full ten seconds. With wakes every two seconds,
                        // windows of 2, 4, 6 and 8 s are provisional, and the 10 s one is
                        // committed.
                        finalChunk = completed || length == BytesPerSecond * 10;
                    }
                    var maximum = 0f;
                    // Computes the peak absolute level of the little-endian 16-bit samples, scaled
                    // to 0..1; a trailing odd byte is ignored.
                    for (var i = 0; i + 1 < chunk.Length; i += 2)
                        maximum = Math.Max(maximum, Math.Abs((short)(chunk[i] | (chunk[i + 1] << 8)) / 32768f));
                    var chunkText = new StringBuilder();
                    // Near-silent windows, with a peak below about 3 of 32768, skip recognition
                    // and yield empty text.
                    if (maximum >= 0.0001f)
                    {
                        using var raw = new RawSourceWaveStream(new MemoryStream(chunk), new WaveFormat(44100, 16, 1));
                        var resampler = new WdlResamplingSampleProvider(raw.ToSampleProvider(), 16000);
                        var samples = new List<float>();
                        var buffer = new float[16000];
                        int read;
                        while ((read = resampler.Read(buffer, 0, buffer.Length)) > 0)
                            samples.AddRange(buffer.AsSpan(0, read).ToArray());
                        // Recognition itself also runs inside a WhisperAccess slot.
                        using var recognitionSlot = await WhisperAccess.EnterAsync(token).ConfigureAwait(false);
                        await foreach (var segment in processor.ProcessAsync(samples.ToArray(), token).ConfigureAwait(false))
                        {
                            if (chunkText.Length > 0) chunkText.Append(' ');
                            chunkText.Append(segment.Text.Trim());
                        }
                    }
                    // Shows the committed text followed by the current, possibly provisional,
                    // window.
                    text.Report(result + chunkText.ToString());
                    status.Report("Live-Text · der letzte Abschnitt wird laufend aktualisiert.");
                    if (finalChunk)
                    {
                        if (chunkText.Length > 0) result.Append(chunkText).AppendLine();
                        lock (gate)
                        {
                            // Only a final window is removed. If two seconds or more remain, or
                            // recording has ended, the worker wakes itself instead of waiting for
                            // AddAudio.
                            pending.RemoveRange(0, chunk.Length);
                            if (completed || pending.Count >= BytesPerSecond * 2) Wake();
                        }
                    }
                }
                // Set only when the loop ends through its break, never on cancellation or error.
                CompletedSuccessfully = true;
            }
            finally
            {
                // Cleanup ignores the cancellation token, so the processor and factory are
                // disposed even after a cancel.
                using (await WhisperAccess.EnterAsync(CancellationToken.None).ConfigureAwait(false))
                {
                    await processor.DisposeAsync().ConfigureAwait(false);
                    factory.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            // The failure is reported and rethrown, so CompleteAsync passes it on to its caller.
            status.Report("Live-Erkennung unterbrochen: " + ex.Message +
                          " Die Aufnahme wird weiterhin gespeichert.");
            throw;
        }
    }

    /// <summary>
    /// Cancels the worker and waits for it, ignoring its outcome, before disposing the signal and
    /// the token source.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        cancellation.Cancel();
        try { await worker.ConfigureAwait(false); } catch { }
        signal.Dispose();
        cancellation.Dispose();
    }
}
