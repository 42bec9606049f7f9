/*
 * Records one audio input into its own WAV file, optionally streams the same samples to a live
 * transcriber picked by the speech provider setting, and publishes the latest peak level. Each
 * captured buffer is written and flushed, handed to the transcriber, then scanned for its peak; a
 * failure stores the error and stops capture. The input's stop event completes a shared completion
 * source. FinishAsync awaits that source before closing the WAV, then either rethrows the stored
 * error or exports an MP3 while the transcriber finishes.
 */
using NAudio.Wave;

namespace QUAVARIO;

/// <summary>
/// Eine atomare Aufnahmespur. Sie besitzt genau einen WaveIn, genau einen
/// WaveFileWriter und genau eine Datei. Mehrere Spuren sind dadurch unabhängig.
/// </summary>
public sealed class RecordingTrack : IAsyncDisposable
{
    private readonly IWaveIn input;
    private readonly WaveFileWriter writer;
    private readonly ILiveTranscriber? live;
    /// <summary>
    /// Asynchronous continuations keep awaiters of FinishAsync or DisposeAsync from running inline
    /// inside the input's RecordingStopped callback.
    /// </summary>
    private readonly TaskCompletionSource stopped =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Exception? error;
    private bool started;
    /// <summary>
    /// Set by Stop, so a stop raised by the device alone is reported through UnexpectedStop.
    /// </summary>
    private bool stopping;

    public AudioTrackInfo Info { get; }
    public bool LiveCompletedSuccessfully => live?.CompletedSuccessfully ?? false;
    public float Peak { get; private set; }
    public event Action? UnexpectedStop;

    public RecordingTrack(
        AudioTrackInfo info,
        int device,
        IProgress<string> text,
        IProgress<string> status,
        IWaveIn? source = null,
        bool enableLive = false,
        string medicationPrompt = "",
        AiSettings? speechSettings = null)
    {
        // Key checks run before the input and the WAV file are created.
        if (enableLive && speechSettings?.SpeechProvider == "Deepgram")
            DeepgramTranscriber.RequireKey(speechSettings);
        if (enableLive && speechSettings?.SpeechProvider == "Realtime")
            RealtimeClient.RequireKey(speechSettings);
        Info = info;
        input = source ?? new WaveInEvent
        {
            DeviceNumber = device,
            WaveFormat = new WaveFormat(44100, 16, 1),
            BufferMilliseconds = 100
        };
        writer = new WaveFileWriter(info.FilePath, input.WaveFormat);
        // Any provider other than Realtime or Deepgram, including missing settings, falls back to
        // LiveTranscriber with the medication prompt.
        if (enableLive) live = speechSettings?.SpeechProvider == "Realtime"
            ? new RealtimeLiveTranscriber(speechSettings, text, status)
            : speechSettings?.SpeechProvider == "Deepgram"
                ? new DeepgramLiveTranscriber(speechSettings, text, status)
                : new LiveTranscriber(text, status, medicationPrompt);
        input.DataAvailable += (_, e) =>
        {
            try
            {
                writer.Write(e.Buffer, 0, e.BytesRecorded);
                writer.Flush();
                live?.AddAudio(e.Buffer, e.BytesRecorded);
                float peak = 0;
                // Reads 16-bit samples in byte pairs; the i + 1 bound skips a trailing odd byte. A
                // sample of -16384 gives a peak of 0.5.
                for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
                    peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(e.Buffer, i) / 32768f));
                Peak = peak;
            }
            catch (Exception ex) // Platte voll oder weggesteckt: Spur sauber failen lassen
            { error = ex; input.StopRecording(); }
        };
        input.RecordingStopped += (_, e) =>
        {
            // Keeps an error already stored by the data handler over the one reported with the
            // stop.
            error ??= e.Exception;
            stopped.TrySetResult();
            if (!stopping) UnexpectedStop?.Invoke();
        };
    }

    public void Start()
    {
        Info.StartedAt = DateTimeOffset.Now;
        input.StartRecording();
        started = true;
        Info.State = "Aufnahme läuft";
    }

    public void Stop()
    {
        stopping = true;
        // If recording already stopped, the source is complete and TrySetResult does nothing.
        if (started && !stopped.Task.IsCompleted) input.StopRecording();
        else stopped.TrySetResult();       // nie gestartet → sonst hinge am Ende auf ewig
    }

    /// <summary>Stoppt, schließt die Datei und kodiert – alles vor der Freigabe.</summary>
    public async Task FinishAsync()
    {
        Stop();
        await stopped.Task;
        input.Dispose();

        // ZUERST die WAV-Datei komplett schließen – vorher nichts anderes.
        writer.Dispose();

        // WAV bleibt Fallback bis MP3 und Transkript vollständig vorliegen.
        var liveFinished = LiveFinishAsync();
        Info.State = "WAV gesichert";
        // On error the MP3 export is skipped and Info.FilePath still names the WAV.
        if (error != null)
        {
            // Erst aufräumen, DANN melden.
            await liveFinished;
            Info.State = "Aufnahme unterbrochen · WAV prüfen";
            throw error;
        }

        var mp3 = Path.ChangeExtension(Info.FilePath, ".mp3");
        // The closed WAV is exported on a pool thread while the transcriber completes; FilePath
        // switches to the MP3 only after both succeed.
        await Task.WhenAll(liveFinished, Task.Run(() => Mp3Exporter.Export(Info.FilePath, mp3)));
        Info.LosslessFilePath = Info.FilePath;
        Info.FilePath = mp3;
        Info.State = "MP3 gespeichert";
    }

    private async Task LiveFinishAsync()
    {
        if (live is null) return;
        // Completion failures are swallowed so they cannot block the export, but the transcriber
        // is still disposed.
        try { await live.CompleteAsync(); } catch { }
        finally { await live.DisposeAsync(); }
    }

    public async ValueTask DisposeAsync()
    {
        // Waits for the stop like FinishAsync but does no export.
        Stop();
        await stopped.Task;
        input.Dispose();
        writer.Dispose();
        if (live is not null) await live.DisposeAsync();
    }
}
