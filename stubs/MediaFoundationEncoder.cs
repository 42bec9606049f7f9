// Replacement for NAudio.Wave.MediaFoundationEncoder (NAudio.Wasapi, Windows Media Foundation),
// compiled when not building on Windows. EncodeToMp3 pipes the PCM into Debian's `lame` encoder.
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace NAudio.Wave;

public static class MediaFoundationEncoder
{
    public static void EncodeToMp3(IWaveProvider inputProvider, string outputFile, int desiredBitRate)
    {
        var format = inputProvider.WaveFormat;
        if (format.Encoding != WaveFormatEncoding.Pcm)
            throw new ArgumentException("Für die MP3-Kodierung wird PCM-Audio benötigt.", nameof(inputProvider));
        // Unlike NAudio's MediaFoundationEncoder, which encodes through Windows Media Foundation,
        // this stub runs the external lame program and passes the bit rate in kbit/s by integer
        // division (128000 gives -b 128).
        var start = new ProcessStartInfo("lame",
            $"-r -s {(format.SampleRate / 1000.0).ToString(CultureInfo.InvariantCulture)} --bitwidth {format.BitsPerSample} " +
            $"--signed --little-endian -m {(format.Channels == 1 ? "m" : "j")} -b {desiredBitRate / 1000} - \"{outputFile}\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardError = true
        };
        Process process;
        try { process = Process.Start(start)!; }
        catch (Win32Exception ex)
        { throw new InvalidOperationException("Der MP3-Encoder lame ist nicht installiert (Debian-Paket lame).", ex); }
        using (process)
        {
            // lame reports progress on stderr; reading it alongside keeps the pipe from filling up.
            var messages = process.StandardError.ReadToEndAsync();
            var buffer = new byte[format.AverageBytesPerSecond];
            using (var input = process.StandardInput.BaseStream)
                for (int read; (read = inputProvider.Read(buffer, 0, buffer.Length)) > 0;)
                    input.Write(buffer, 0, read);
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"MP3-Kodierung fehlgeschlagen (lame {process.ExitCode}): {messages.Result.Trim()}");
        }
    }
}
