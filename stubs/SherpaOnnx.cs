// TEMPORARY placeholder (issue 6 replaces it).
namespace SherpaOnnx {
public delegate int OfflineSpeakerDiarizationProgressCallback(int processedChunks, int totalChunks, IntPtr arg);
public sealed class OfflineSpeakerDiarizationConfig { public Seg Segmentation = new(); public Emb Embedding = new(); public Clu Clustering = new(); public float MinDurationOn; public float MinDurationOff; public sealed class Seg { public Py Pyannote = new(); public int NumThreads; } public sealed class Py { public string Model = ""; } public sealed class Emb { public string Model = ""; public int NumThreads; } public sealed class Clu { public int NumClusters; public float Threshold; } }
public sealed class OfflineSpeakerDiarizationSegment { public float Start; public float End; public int Speaker; }
public sealed class OfflineSpeakerDiarization : IDisposable { public OfflineSpeakerDiarization(OfflineSpeakerDiarizationConfig config) { } public int SampleRate => 16000; public OfflineSpeakerDiarizationSegment[] ProcessWithCallback(float[] samples, OfflineSpeakerDiarizationProgressCallback callback) => []; public void Dispose() { } }
}
