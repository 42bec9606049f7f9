// TEMPORARY placeholder (issue 6 replaces it).
namespace NAudio.Wave { public static class MediaFoundationEncoder { public static void EncodeToMp3(IWaveProvider provider, string path, int bitrate) => throw new NotImplementedException(); } }
