/*
 * Downloads two speaker models once, decodes audio into 16 kHz mono samples and runs offline
 * speaker diarization, returning speaker intervals that do not overlap. Callers use ReadAudio
 * first, then pass its samples to AnalyzeAsync. AnalyzeAsync calls EnsureModelsAsync itself, so
 * the files in ModelDirectory are fetched and checked before the native processor loads them. Both
 * the decoder and the analyzer assume 16,000 samples per second, which is how sample counts become
 * seconds. Normalize then flattens overlapping raw segments into ordered slices with renumbered
 * speakers.
 */
using System.Net.Http;
using System.Security.Cryptography;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SherpaOnnx;

namespace QUAVARIO;

public sealed class LocalDiarizer
{
    /// <summary>
    /// Expected SHA-256 digests in uppercase hex, the form Convert.ToHexString produces, so the
    /// exact string comparison in DownloadAsync matches.
    /// </summary>
    const string SegmentationHash = "220AD67CA923BEF2FA91F2390C786097BF305BCEB5E261D4AF67B38E938E1079";
    const string EmbeddingHash = "5EF208A9DA1453335308A6B6F4E6DFBD7E183A38B604DE0A57664F45D257FE94";
    public static string ModelDirectory => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "QUAVARIO", "Models", "Diarization");

    /// <summary>
    /// The models are fetched one after the other, so a failed or cancelled first download stops
    /// before the second starts.
    /// </summary>
    public static async Task EnsureModelsAsync(IProgress<string>? status, CancellationToken token)
    {
        Directory.CreateDirectory(ModelDirectory);
        await DownloadAsync("segmentation.onnx", "https://huggingface.co/csukuangfj/sherpa-onnx-pyannote-segmentation-3-0/resolve/main/model.onnx", SegmentationHash, 5_992_913, status, token);
        await DownloadAsync("embedding.onnx", "https://github.com/k2-fsa/sherpa-onnx/releases/download/speaker-recongition-models/wespeaker_en_voxceleb_resnet34.onnx", EmbeddingHash, 26_534_365, status, token);
    }

    static async Task DownloadAsync(string name, string url, string expectedHash, long size,
        IProgress<string>? status, CancellationToken token)
    {
        var path = Path.Combine(ModelDirectory, name);
        // An existing file is reused only if both its byte length and its hash match; the cheap
        // length check avoids hashing a partial or stale file.
        if (File.Exists(path) && new FileInfo(path).Length == size)
        {
            using var existing = File.OpenRead(path);
            if (Convert.ToHexString(await SHA256.HashDataAsync(existing, token)) == expectedHash) return;
        }
        // A unique temporary name opened with CreateNew keeps concurrent downloads out of each
        // other's files, and the final path only receives a file that passed verification.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".download";
        try
        {
            status?.Report("Sprechermodelle werden einmalig heruntergeladen (insgesamt ca. 33 MB) …");
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // ResponseHeadersRead lets the body stream straight to disk instead of being buffered
            // in memory first.
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            using (var source = await response.Content.ReadAsStreamAsync(token))
            using (var destination = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                await source.CopyToAsync(destination, token);
            // Checked after the write streams are closed, so the hash covers everything written to
            // disk.
            using (var check = File.OpenRead(temp))
            {
                if (check.Length != size || Convert.ToHexString(await SHA256.HashDataAsync(check, token)) != expectedHash)
                    throw new InvalidDataException("Sprechermodell unvollständig oder beschädigt.");
            }
            File.Move(temp, path, true);
        }
        finally
        {
            // Runs on a failed request, a hash mismatch or cancellation; after a successful move
            // the temporary file no longer exists, so nothing is deleted.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public static float[] ReadAudio(string path, CancellationToken token)
    {
        using var reader = new AudioFileReader(path);
        // The one-hour cap bounds memory: 3600 s × 16,000 samples is 57.6 million floats, about
        // 230 MB, held in the list and again in the returned array.
        if (reader.TotalTime > TimeSpan.FromHours(1))
            throw new InvalidOperationException("Bitte Aufnahmen über einer Stunde vor der Sprechertrennung teilen.");
        ISampleProvider provider = reader;
        // Stereo is downmixed and mono passes through; any other channel count is rejected.
        if (provider.WaveFormat.Channels == 2) provider = new StereoToMonoSampleProvider(provider);
        else if (provider.WaveFormat.Channels != 1)
            throw new NotSupportedException("Sprechertrennung unterstützt Mono- und Stereoaufnahmen.");
        var resampled = new WdlResamplingSampleProvider(provider, 16000);
        var samples = new List<float>();
        // Each read yields up to one second of 16 kHz mono output, and cancellation is checked
        // between these chunks.
        var buffer = new float[16000];
        int read;
        while ((read = resampled.Read(buffer, 0, buffer.Length)) > 0)
        {
            token.ThrowIfCancellationRequested();
            samples.AddRange(buffer.AsSpan(0, read).ToArray());
        }
        return [.. samples];
    }

    public async Task<List<VoiceInterval>> AnalyzeAsync(float[] samples, int expectedSpeakers,
        IProgress<string>? status, CancellationToken token)
    {
        // 0 means the speaker count is unknown; 1 to 10 fixes it.
        if (expectedSpeakers is < 0 or > 10) throw new ArgumentOutOfRangeException(nameof(expectedSpeakers));
        token.ThrowIfCancellationRequested();
        // Empty or near-silent input returns no intervals before any model download, so samples
        // that peak at 0.00005 never reach the native processor.
        if (samples.Length == 0 || samples.All(s => Math.Abs(s) < 0.0001f)) return [];
        await EnsureModelsAsync(status, token);
        // The native work runs on a pool thread; the token passed here only stops it from starting
        // if cancellation is already requested.
        return await Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            var config = new OfflineSpeakerDiarizationConfig();
            config.Segmentation.Pyannote.Model = Path.Combine(ModelDirectory, "segmentation.onnx");
            config.Segmentation.NumThreads = 4;
            config.Embedding.Model = Path.Combine(ModelDirectory, "embedding.onnx");
            config.Embedding.NumThreads = 4;
            // -1 sets no fixed cluster count, which leaves grouping to the threshold set next.
            config.Clustering.NumClusters = expectedSpeakers == 0 ? -1 : expectedSpeakers;
            config.Clustering.Threshold = 0.5f;
            config.MinDurationOn = 0.3f;
            config.MinDurationOff = 0.2f;
            using var processor = new OfflineSpeakerDiarization(config);
            // Guards the 16 kHz assumption shared with ReadAudio and with the time clamp below.
            if (processor.SampleRate != 16000)
                throw new InvalidOperationException("Ungültige Abtastrate des Sprechermodells.");
            status?.Report("Stimmen werden lokal verglichen …");
            // When cancellation is requested, the callback only changes the reported text. The
            // token is checked again after processing returns, so a comparison that is running
            // finishes first.
            OfflineSpeakerDiarizationProgressCallback callback = (done, total, _) =>
            {
                status?.Report(token.IsCancellationRequested
                    ? "Abbruch vorgemerkt · aktueller Sprechervergleich wird beendet …"
                    : $"Lokale Sprechertrennung · {(total > 0 ? 100 * done / total : 0)} %");
                return 0;
            };
            var segments = processor.ProcessWithCallback(samples, callback);
            // Keeps the delegate reachable until the native call returns, so it is not collected
            // while native code may still invoke it.
            GC.KeepAlive(callback);
            token.ThrowIfCancellationRequested();
            // End times are clamped to the audio length: 48,000 samples give 3.0 s, so a segment
            // reported as ending at 3.1 s ends at 3.0 s.
            return Normalize(segments.Select(s => new VoiceInterval(s.Start, Math.Min(s.End, samples.Length / 16000d), s.Speaker)));
        }, token);
    }

    public static List<VoiceInterval> Normalize(IEnumerable<VoiceInterval> input)
    {
        // Drops non-finite, negative-start and zero- or negative-length segments. Remaining
        // speakers are renumbered 0, 1, … in order of first start, so raw labels 3 then 1 become 0
        // and 1.
        var segments = input.Where(s => double.IsFinite(s.Start) && double.IsFinite(s.End) && s.Start >= 0 && s.End > s.Start)
            .OrderBy(s => s.Start).ToArray();
        var map = segments.Select(s => s.Speaker).Distinct().Select((id, index) => (id, index))
            .ToDictionary(x => x.id, x => x.index);
        // Every distinct start and end splits the timeline into elementary slices. Each slice
        // takes its single active speaker or -1 when several overlap, and is skipped when none is
        // active. Speaker A at 0–2 s and B at 1.5–3 s give slices A 0–1.5, -1 1.5–2 and B 2–3.
        var boundaries = segments.SelectMany(s => new[] { s.Start, s.End }).Distinct().Order().ToArray();
        var slices = new List<VoiceInterval>();
        for (int i = 0; i + 1 < boundaries.Length; i++)
        {
            var start = boundaries[i]; var end = boundaries[i + 1];
            var active = segments.Where(s => s.Start < end && s.End > start).Select(s => s.Speaker).Distinct().ToArray();
            if (active.Length == 0) continue;
            int speaker = active.Length == 1 ? map[active[0]] : -1; // -1 = erkannt, aber nicht sicher einer Stelle zuordenbar
            // Consecutive slices with the same label, -1 included, merge when the gap is under 0.2
            // s. Touching slices have a gap of 0 and always merge, and shorter pauses are absorbed
            // into one interval.
            if (slices.Count > 0 && slices[^1].Speaker == speaker && start - slices[^1].End < 0.2)
                slices[^1] = slices[^1] with { End = end };
            else slices.Add(new VoiceInterval(start, end, speaker));
        }
        return slices;
    }
}
