/*
 * Encodes a recorded WAV file to MP3 and moves the result into place through temporary files, so
 * the destination path appears only when the copy is complete.
 */
using NAudio.Wave;

namespace QUAVARIO;

public static class Mp3Exporter {
    public static void Export(string wavPath, string mp3Path) {
        var partial = mp3Path + ".partial.mp3";
        try {
            using (var wave = new WaveFileReader(wavPath)) {
                if (wave.Length == 0) throw new InvalidOperationException("Es wurden keine Audiodaten aufgenommen.");
                // Encodes at 128 kbit/s through Media Foundation into a side file that the finally
                // block removes.
                MediaFoundationEncoder.EncodeToMp3(wave, partial, 128_000);
            }
            CreatePlaybackCopy(partial, mp3Path);
        } finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    public static void CreatePlaybackCopy(string sourcePath, string destinationPath) {
        var temporary = destinationPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var source = File.OpenRead(sourcePath)) {
                // Ten bytes is the size of an ID3v2 header.
                if (source.Length < 10) throw new InvalidDataException("Die MP3-Datei ist unvollständig.");
                Id3v2Tag.ReadTag(source);
                // The position after ReadTag marks where audio begins; copying from there leaves
                // any ID3v2 tag out of the copy.
                var audioStart = source.Position;
                if (Mp3Frame.LoadFromStream(source) is null) throw new InvalidDataException("Die Datei enthält keine MP3-Audiodaten.");
                source.Position = audioStart;
                using var destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write);
                source.CopyTo(destination);
            }
            // Overwrite is off, so an existing file at the destination makes the move throw, and
            // the temporary file is then deleted.
            File.Move(temporary, destinationPath, false);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
