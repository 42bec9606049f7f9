// Plain stand-in for the speaker diarization API of sherpa-onnx (package org.k2fsa.sherpa.onnx,
// not served here). It runs no models: the voiced stretches found by signal energy become the
// segments, all for speaker 0, with MinDurationOff and MinDurationOn applied as sherpa-onnx does.
namespace SherpaOnnx;

public delegate int OfflineSpeakerDiarizationProgressCallback(int numProcessedChunks, int numTotalChunks, IntPtr arg);

public sealed class OfflineSpeakerDiarizationConfig
{
    public OfflineSpeakerSegmentationModelConfig Segmentation = new();
    public SpeakerEmbeddingExtractorConfig Embedding = new();
    public FastClusteringConfig Clustering = new();
    public float MinDurationOn;
    public float MinDurationOff;
}

public sealed class OfflineSpeakerSegmentationModelConfig
{
    public OfflineSpeakerSegmentationPyannoteModelConfig Pyannote = new();
    public int NumThreads;
}

public sealed class OfflineSpeakerSegmentationPyannoteModelConfig { public string Model = ""; }

public sealed class SpeakerEmbeddingExtractorConfig
{
    public string Model = "";
    public int NumThreads;
}

public sealed class FastClusteringConfig
{
    public int NumClusters;
    public float Threshold;
}

public sealed class OfflineSpeakerDiarizationSegment
{
    public float Start;
    public float End;
    public int Speaker;
}

public sealed class OfflineSpeakerDiarization(OfflineSpeakerDiarizationConfig config) : IDisposable
{
    const int Frame = 320;   // 20 ms at 16 kHz
    const int Chunk = 500;   // frames per progress step (10 s)

    public int SampleRate => 16000;

    public OfflineSpeakerDiarizationSegment[] ProcessWithCallback(float[] samples, OfflineSpeakerDiarizationProgressCallback callback)
    {
        int frames = (samples.Length + Frame - 1) / Frame, chunks = (frames + Chunk - 1) / Chunk;
        var level = new double[frames];
        for (int f = 0; f < frames; f++)
        {
            int begin = f * Frame, end = Math.Min(samples.Length, begin + Frame);
            double sum = 0;
            for (int i = begin; i < end; i++) sum += samples[i] * samples[i];
            level[f] = Math.Sqrt(sum / (end - begin));
            if ((f + 1) % Chunk == 0 || f + 1 == frames) callback(f / Chunk + 1, chunks, IntPtr.Zero);
        }
        // A frame counts as voiced when its RMS level is within 26 dB of the loudest frame.
        var threshold = level.DefaultIfEmpty().Max() * 0.05;
        var segments = new List<OfflineSpeakerDiarizationSegment>();
        for (int f = 0; f < frames; f++)
        {
            if (level[f] == 0 || level[f] < threshold) continue;
            float start = f * Frame / 16000f, end = Math.Min(samples.Length, (f + 1) * Frame) / 16000f;
            // Pauses up to MinDurationOff join the stretches on both sides.
            if (segments.Count > 0 && start - segments[^1].End <= config.MinDurationOff) segments[^1].End = end;
            else segments.Add(new OfflineSpeakerDiarizationSegment { Start = start, End = end });
        }
        return [.. segments.Where(s => s.End - s.Start >= config.MinDurationOn)];
    }

    public void Dispose() { }
}
