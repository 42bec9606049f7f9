/*
 * Transcribes German speech locally with Whisper.net, either from an audio file or turn by turn
 * from a sample array. TranscribeAsync decodes the file with NAudio, mixes it down to mono,
 * resamples it to 16 kHz and buffers it in memory as 16-bit WAV. It returns an empty string for
 * near-silent input before any model work. Both transcription methods first call EnsureModelAsync,
 * which downloads the selected model only when the file is missing or has the wrong length.
 * Recognition then runs while the handle from WhisperAccess.EnterAsync is held, using the prompt
 * built in the constructor.
 */
using System.Text;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Whisper.net;

namespace QUAVARIO;

public sealed class LocalTranscriber
{
    private readonly bool fast;
    private readonly string medicationPrompt;
    /// <summary>
    /// Expected byte length and uppercase hex SHA-256 of the small model. Convert.ToHexString
    /// yields uppercase, so the case-sensitive comparison at the end of the download matches.
    /// </summary>
    private const long ModelSize = 487_601_967L;
    private const string ModelHash = "1BE3A9B2063867B937E64E2EC7483364A79917E157FA98C5D94B5C1FFFEA987B";
    /// <summary>
    /// The prompt is built once here and passed to every processor this instance creates.
    /// </summary>
    public LocalTranscriber(bool fast = false, string medicationPrompt = "") { this.fast = fast; this.medicationPrompt = MedicationVocabulary.BuildPrompt(medicationPrompt); }
    /// <summary>
    /// Fast selects the small model, otherwise the large model in the same folder; both callers
    /// pass !fast to EnsureModelAsync, so the downloaded model is the one loaded.
    /// </summary>
    private string SelectedModelPath => fast ? ModelPath : AccurateModelPath;
    public static string AccurateModelPath => Path.Combine(Path.GetDirectoryName(ModelPath)!, "ggml-large-v3-turbo.bin");
    public static string ModelPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUAVARIO", "Models", "ggml-small.bin");
    public Task<string> TranscribeAsync(string audioPath, IProgress<string>? status, IProgress<string>? segments, CancellationToken cancellationToken, IProgress<RecognizedSegment>? timedSegments = null) => Task.Run(async () =>
    {
        cancellationToken.ThrowIfCancellationRequested();
        status?.Report("Audio wird vorbereitet …");
        using var reader = new AudioFileReader(audioPath);
        ISampleProvider audio = reader;
        // Mono passes through unchanged, stereo is averaged down, and anything with more channels
        // is rejected.
        if (audio.WaveFormat.Channels == 2) audio = new StereoToMonoSampleProvider(audio);
        else if (audio.WaveFormat.Channels != 1) throw new NotSupportedException("Bitte eine Mono- oder Stereoaufnahme auswählen.");
        audio = new WdlResamplingSampleProvider(audio, 16_000);

        using var pcm = new MemoryStream();
        // At 16 kHz mono, a 16,000-sample frame holds one second of audio.
        float peak = 0; float[] frame = new float[16_000];
        // IgnoreDisposeStream keeps pcm open when the writer is disposed, so the WAV header is
        // finalized while the stream stays readable.
        using (var wav = new WaveFileWriter(new NAudio.Utils.IgnoreDisposeStream(pcm), new WaveFormat(16_000, 16, 1)))
            for (int n; (n = audio.Read(frame, 0, frame.Length)) > 0;)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (int i = 0; i < n; i++) peak = Math.Max(peak, Math.Abs(frame[i]));
                wav.WriteSamples(frame, 0, n);
            }
        // A peak below 0.0001 is about -80 dBFS; such input returns an empty result without
        // downloading or loading a model.
        if (peak < 0.0001f) return "";
        // The stream is rewound after writing so the processor reads the WAV from its start.
        pcm.Position = 0;

        await EnsureModelAsync(status, cancellationToken, !fast).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        status?.Report("Lokales Whisper-Modell wird geladen …");
        using var access = await WhisperAccess.EnterAsync(cancellationToken).ConfigureAwait(false);
        using var factory = WhisperFactory.FromPath(SelectedModelPath);
        await using var processor = factory.CreateBuilder().WithLanguage("de")
            .WithPrompt(medicationPrompt).WithTemperature(0)
            .WithBeamSearchSamplingStrategy(b => b.WithBeamSize(5))
            .WithThreads(Math.Clamp(Environment.ProcessorCount / 2, 1, 8))
            .WithProgressHandler(percent => status?.Report($"Sprache wird lokal erkannt … {percent} %"))
            .Build();
        cancellationToken.ThrowIfCancellationRequested();
        status?.Report("Sprache wird lokal erkannt …");
        var text = new StringBuilder();
        await foreach (var segment in processor.ProcessAsync(pcm, cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Segments that are empty after trimming are dropped; the rest are joined with line
            // breaks and also reported live, with their times if requested.
            var value = segment.Text.Trim();
            if (value.Length == 0) continue;
            if (text.Length > 0) text.AppendLine();
            text.Append(value);
            segments?.Report(value);
            timedSegments?.Report(new RecognizedSegment(segment.Start, segment.End, value));
        }
        return text.ToString();
    }, cancellationToken);
    /// <summary>
    /// The audio is read as 16 kHz mono, since seconds are converted by dividing by 16,000. One
    /// SpeakerTurn is returned per input turn, even when its text is empty.
    /// </summary>
    public Task<List<SpeakerTurn>> TranscribeTurnsAsync(Guid trackId, float[] audio, IReadOnlyList<VoiceInterval> turns, IProgress<string>? status, CancellationToken token) => Task.Run(async () =>
    {
        var result = new List<SpeakerTurn>();
        token.ThrowIfCancellationRequested();
        if (turns.Count == 0) return result;
        await EnsureModelAsync(status, token, !fast).ConfigureAwait(false);
        using var _ = await WhisperAccess.EnterAsync(token).ConfigureAwait(false);
        using var factory = WhisperFactory.FromPath(SelectedModelPath);
        await using var processor = factory.CreateBuilder().WithLanguage("de")
            .WithPrompt(medicationPrompt).WithTemperature(0)
            .WithBeamSearchSamplingStrategy(b => b.WithBeamSize(5))
            .WithNoContext()
            .WithThreads(Math.Clamp(Environment.ProcessorCount / 2, 1, 8)).Build();
        for (var i = 0; i < turns.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            var turn = turns[i]; status?.Report($"Sprecherabschnitt {i + 1} von {turns.Count} wird transkribiert …");
            // Pads 0.15 s before the turn without reaching back past the previous turn's end. For
            // example, a turn starting at 10.0 after one ending at 9.9 starts at 9.9.
            double start = Math.Max(0, Math.Max(turn.Start - 0.15, i > 0 ? turns[i - 1].End : 0));
            // The end is padded in the same way, capped by the next turn's start and by the audio
            // length.
            double end = Math.Min(audio.Length / 16_000.0, Math.Min(turn.End + 0.15, i + 1 < turns.Count ? turns[i + 1].Start : audio.Length / 16_000.0));
            // The start is floored and the end ceiled into sample indices; finish is never below
            // begin, so the span length is never negative.
            int begin = Math.Clamp((int)(start * 16_000), 0, audio.Length), finish = Math.Clamp((int)Math.Ceiling(end * 16_000), begin, audio.Length);
            var text = new StringBuilder();
            // Windows shorter than 4,800 samples (0.3 s) are not processed and produce empty text.
            if (finish - begin >= 4_800) await foreach (var segment in processor.ProcessAsync(audio.AsSpan(begin, finish - begin).ToArray(), token).ConfigureAwait(false))
            {
                if (text.Length > 0) text.Append(' ');
                text.Append(segment.Text.Trim());
            }
            // The stored times are the unpadded turn bounds.
            result.Add(new SpeakerTurn { TrackId = trackId, Speaker = turn.Speaker, Start = turn.Start, End = turn.End, Text = text.ToString() });
        }
        return result;
    }, token);
    internal static async Task EnsureModelAsync(IProgress<string>? progress, CancellationToken token, bool accurate = false)
    {
        string modelPath = accurate ? AccurateModelPath : ModelPath;
        long modelSize = accurate ? 1_624_555_275L : ModelSize;
        string modelHash = accurate ? "1FC70F774D38EB169993AC391EEA357EF47C88757EF72EE5943879B7E8E2BC69" : ModelHash;
        string name = accurate ? "Whisper Large v3 Turbo" : "Whisper Small";
        // Only the length of an existing file is checked; its hash is not recomputed.
        if (File.Exists(modelPath) && new FileInfo(modelPath).Length == modelSize) return;
        Directory.CreateDirectory(Path.GetDirectoryName(modelPath)!);
        // A unique temporary name, combined with FileMode.CreateNew, keeps concurrent downloads
        // from writing to the same file.
        string temporaryPath = modelPath + "." + Guid.NewGuid().ToString("N") + ".download";
        try
        {
            progress?.Report($"{name} wird einmalig heruntergeladen ({modelSize / 1_000_000} MB) …");
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            using var response = await client.GetAsync("https://huggingface.co/ggerganov/whisper.cpp/resolve/5359861c739e955e79d9a303bcbc70fb988958b1/" + Path.GetFileName(modelPath), HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            var buffer = new byte[81920]; long received = 0; int lastPercent = -1;
            using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            for (int count; (count = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0;)
            {
                await output.WriteAsync(buffer.AsMemory(0, count), token).ConfigureAwait(false);
                hash.AppendData(buffer, 0, count);
                // Progress is reported only when the integer percentage changes, which limits it
                // to about one report per percent.
                received += count; int percent = (int)(received * 100 / modelSize);
                if (percent != lastPercent) { lastPercent = percent; progress?.Report($"{name} wird heruntergeladen … {percent} %"); }
            }
            if (received != modelSize || Convert.ToHexString(hash.GetHashAndReset()) != modelHash)
                throw new InvalidDataException("Der Modelldownload ist unvollständig oder beschädigt. Bitte erneut versuchen.");
            // The streams are closed before the move so the temporary file is no longer held open.
            await output.DisposeAsync().ConfigureAwait(false);
            await input.DisposeAsync().ConfigureAwait(false);
            // Overwriting replaces an existing model file whose length was wrong.
            File.Move(temporaryPath, modelPath, true);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }
}
