// Replacement for NAudio.Wave.AudioFileReader from NAudio's main package, which cannot be restored
// here (its dependency NAudio.WinForms is not served). WAV files are read through NAudio.Core's
// WaveFileReader, MP3 files (old cases keep only the MP3) through NLayer; both as float samples.
using NLayer;

namespace NAudio.Wave;

public sealed class AudioFileReader : ISampleProvider, IDisposable
{
    private readonly WaveFileReader? wave;
    private readonly ISampleProvider? waveSamples;
    private readonly MpegFile? mpeg;

    public AudioFileReader(string path)
    {
        if (Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
        {
            mpeg = new MpegFile(path);
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(mpeg.SampleRate, mpeg.Channels);
            TotalTime = mpeg.Duration;
        }
        else
        {
            wave = new WaveFileReader(path);
            waveSamples = wave.ToSampleProvider();
            WaveFormat = waveSamples.WaveFormat;
            TotalTime = wave.TotalTime;
        }
    }

    public WaveFormat WaveFormat { get; }
    public TimeSpan TotalTime { get; }

    public int Read(float[] buffer, int offset, int count) =>
        mpeg?.ReadSamples(buffer, offset, count) ?? waveSamples!.Read(buffer, offset, count);

    public void Dispose()
    {
        wave?.Dispose();
        mpeg?.Dispose();
    }
}
