// Plain stand-in for NAudio.Wave.WaveInEvent (NAudio.WinMM, the Windows microphone), compiled when
// not building on Windows. Instead of a device it plays the WAV file named by the environment
// variable QUAVARIO_MICROPHONE_WAV in real time, converted to the requested format; once the file
// is used up, or when the variable is unset, it delivers silence.
using System.Diagnostics;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave;

public sealed class WaveInEvent : IWaveIn
{
    private readonly ManualResetEvent stop = new(false);

    public int DeviceNumber { get; set; }
    public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);
    public int BufferMilliseconds { get; set; } = 100;
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        var path = Environment.GetEnvironmentVariable("QUAVARIO_MICROPHONE_WAV");
        AudioFileReader? file = string.IsNullOrEmpty(path) ? null : new AudioFileReader(path);
        IWaveProvider? audio = null;
        if (file != null)
        {
            ISampleProvider samples = WaveFormat.Channels == 1 ? file.ToMono() : file.ToStereo();
            if (samples.WaveFormat.SampleRate != WaveFormat.SampleRate)
                samples = new WdlResamplingSampleProvider(samples, WaveFormat.SampleRate);
            audio = samples.ToWaveProvider16();
        }
        stop.Reset();
        new Thread(() => Capture(file, audio)) { IsBackground = true, Name = "Mikrofon (WAV)" }.Start();
    }

    private void Capture(AudioFileReader? file, IWaveProvider? audio)
    {
        Exception? failure = null;
        try
        {
            var size = WaveFormat.ConvertLatencyToByteSize(BufferMilliseconds);
            var clock = Stopwatch.StartNew();
            // Buffer n is handed out n * BufferMilliseconds after the start, as a device would.
            for (long n = 1; !stop.WaitOne((int)Math.Max(0, n * BufferMilliseconds - clock.ElapsedMilliseconds)); n++)
            {
                var buffer = new byte[size];
                for (int read = 0, got; audio != null && read < size; read += got)
                    if ((got = audio.Read(buffer, read, size - read)) == 0) audio = null;
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, size));
            }
        }
        catch (Exception ex) { failure = ex; }
        finally { file?.Dispose(); }
        RecordingStopped?.Invoke(this, new StoppedEventArgs(failure));
    }

    public void StopRecording() => stop.Set();

    public void Dispose() => stop.Set();
}
