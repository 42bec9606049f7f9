namespace QUAVARIO;

/// <summary>Receives audio for live transcription.</summary>
public interface ILiveTranscriber : IAsyncDisposable
{
    /// <summary>
    /// Only meaningful after CompleteAsync has finished.
    /// </summary>
    bool CompletedSuccessfully { get; }
    /// <summary>
    /// Only the first count bytes of the buffer are used.
    /// </summary>
    void AddAudio(byte[] buffer, int count);
    Task CompleteAsync();
}
