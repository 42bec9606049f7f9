/*
 * Exercises the audio pipeline with files written into a per-test temporary folder. It covers
 * recording to WAV and then MP3, MP3 export refusals, local transcription of silence, and the
 * diarizer's audio reading and interval normalization. Tone synthesizes the test audio and Wav
 * writes it with NAudio's WaveFileWriter. FakeMicrophone replays a byte array through IWaveIn, so
 * RecordingTrack runs without hardware. The folder is created in the field initializer and deleted
 * recursively on Dispose. Several tests assert the folder's exact file listing, so any leftover
 * temporary file fails them.
 */
using NAudio.Wave;

namespace QUAVARIO.Tests;

public sealed class AudioTests : IDisposable
{
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quavario-audio-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private string Wav(string name, WaveFormat format, float[] samples)
    {
        var path = Path.Combine(dir, name);
        // The using declaration disposes the writer when the method exits, which finalizes the WAV
        // header before the caller opens the file.
        using var writer = new WaveFileWriter(path, format);
        writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    /// <summary>
    /// Builds interleaved float samples where only the first channel of each frame carries a 440 Hz
    /// sine at amplitude 0.5 and the others stay zero. For example, rate 44100 for 1 s with 2
    /// channels gives 88200 values, and index i belongs to frame i / channels.
    /// </summary>
    private static float[] Tone(int rate, double seconds, int channels = 1) =>
        [.. Enumerable.Range(0, (int)(rate * seconds) * channels)
            .Select(i => i % channels == 0 ? 0.5f * (float)Math.Sin(2 * Math.PI * 440 * (i / channels) / rate) : 0f)];

    /// <summary>Hands over its audio in 100 ms buffers when started, like a microphone would.</summary>
    private sealed class FakeMicrophone(byte[] audio) : IWaveIn
    {
        public WaveFormat WaveFormat { get; set; } = new(44100, 16, 1);
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;
        public void StartRecording()
        {
            // Each chunk is 8820 bytes, which is 100 ms of 16-bit mono at 44100 Hz (44100 × 2 ×
            // 0.1). The last chunk may be shorter and reports its real length as BytesRecorded.
            // All chunks are raised synchronously inside StartRecording.
            for (int i = 0; i < audio.Length; i += 8820)
                DataAvailable?.Invoke(this, new WaveInEventArgs(audio.Skip(i).Take(8820).ToArray(), Math.Min(8820, audio.Length - i)));
        }
        public void StopRecording() => RecordingStopped?.Invoke(this, new StoppedEventArgs());
        public void Dispose() { }
    }

    [Fact]
    public async Task RecordingEndsWithMp3AndLosslessWav()
    {
        // Two seconds of tone as 16-bit PCM gives 88200 samples, or 176400 bytes.
        var pcm = Tone(44100, 2).SelectMany(s => BitConverter.GetBytes((short)(s * 32767))).ToArray();
        var info = new AudioTrackInfo { FilePath = Path.Combine(dir, "track.wav") };
        var track = new RecordingTrack(info, 0, new Progress<string>(), new Progress<string>(), new FakeMicrophone(pcm));
        track.Start();
        await track.FinishAsync();

        // Finishing switches FilePath to the MP3 next to the original .wav and keeps the WAV as
        // the lossless file.
        Assert.Equal(Path.Combine(dir, "track.mp3"), info.FilePath);
        Assert.Equal(Path.Combine(dir, "track.wav"), info.LosslessFilePath);
        Assert.Equal("MP3 gespeichert", info.State);
        using (var wav = new WaveFileReader(info.LosslessFilePath))
            Assert.Equal(pcm.Length, wav.Length);
        using var mp3 = new AudioFileReader(info.FilePath);
        // Encoding may shift the duration slightly, so a range around two seconds is checked.
        Assert.InRange(mp3.TotalTime.TotalSeconds, 1.95, 2.15);
        var decoded = new float[44100];
        mp3.Read(decoded, 0, decoded.Length);
        // The first decoded second must peak near the tone's 0.5 amplitude, which shows the MP3
        // holds the signal and not silence.
        Assert.InRange(decoded.Max(), 0.4f, 0.6f);
        Assert.Equal(["track.mp3", "track.wav"], Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void Mp3ExporterRefusesEmptyRecordingAndNonMp3()
    {
        var empty = Wav("empty.wav", new WaveFormat(44100, 16, 1), []);
        var mp3 = Path.Combine(dir, "empty.mp3");
        // A WAV with no samples is refused before any MP3 file appears.
        Assert.Throws<InvalidOperationException>(() => Mp3Exporter.Export(empty, mp3));
        Assert.False(File.Exists(mp3));

        var silence = Wav("silence.wav", new WaveFormat(44100, 16, 1), new float[44100]);
        var copy = Path.Combine(dir, "copy.mp3");
        // One second of pure silence is refused as invalid data, and the listing shows that
        // neither call left an output or temporary file behind.
        Assert.Throws<InvalidDataException>(() => Mp3Exporter.CreatePlaybackCopy(silence, copy));
        Assert.Equal(["empty.wav", "silence.wav"], Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public async Task SilentWavTranscribesToEmptyTextWithoutModel()
    {
        var silence = Wav("silence.wav", new WaveFormat(44100, 16, 1), new float[44100 * 2]);
        var status = new List<string>();
        // With silent input the result must be empty text, and no status may mention Whisper, so
        // no model step reported progress.
        var text = await new LocalTranscriber(fast: true).TranscribeAsync(silence, new DirectProgress<string>(status.Add), null, CancellationToken.None);
        Assert.Equal("", text);
        Assert.DoesNotContain(status, s => s.Contains("Whisper"));
    }

    [Fact]
    public async Task DiarizerReadsStereoAt16kHzAndFindsNoVoiceInSilence()
    {
        var stereo = Wav("stereo.wav", WaveFormat.CreateIeeeFloatWaveFormat(44100, 2), Tone(44100, 1, channels: 2));
        // One second of 44.1 kHz stereo comes back as about 16000 mono samples, and the range
        // allows a small shortfall at the edges.
        var samples = LocalDiarizer.ReadAudio(stereo, CancellationToken.None);
        Assert.InRange(samples.Length, 15800, 16000);
        // The left channel's 0.5 sine and the silent right channel average to 0.25.
        Assert.InRange(samples.Max(), 0.23f, 0.27f);

        // Three seconds of zeros at 16 kHz must yield no voice intervals.
        Assert.Empty(await new LocalDiarizer().AnalyzeAsync(new float[16000 * 3], 0, null, CancellationToken.None));
    }

    [Fact]
    public void NormalizeSlicesOverlapsRenumbersAndMerges()
    {
        // Intervals are given as (start, end, speaker). Overlapping time becomes its own slice
        // with speaker -1 (1.5 to 2). Speakers are renumbered by first appearance (7 becomes 0, 3
        // becomes 1). Same-speaker intervals 0.1 apart merge (3.1 to 4 and 4.1 to 5 become 3.1 to
        // 5). The reversed interval and the NaN interval are dropped.
        var slices = LocalDiarizer.Normalize([
            new VoiceInterval(0, 2, 7), new VoiceInterval(1.5, 3, 3), new VoiceInterval(3.1, 4, 7),
            new VoiceInterval(4.1, 5, 7), new VoiceInterval(6, 5.5, 9), new VoiceInterval(double.NaN, 1, 9)]);
        Assert.Equal([
            new VoiceInterval(0, 1.5, 0), new VoiceInterval(1.5, 2, -1), new VoiceInterval(2, 3, 1),
            new VoiceInterval(3.1, 5, 0)], slices);
    }
}
