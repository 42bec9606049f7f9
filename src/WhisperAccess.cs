namespace QUAVARIO;

using System.Threading;

/// <summary>One shared gate lets only one caller use Whisper at a time.</summary>
internal sealed class WhisperAccess : IDisposable
{
    /// <summary>
    /// A static gate, so the limit holds across all instances. Each EnterAsync needs exactly one
    /// Dispose.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task<WhisperAccess> EnterAsync(
        CancellationToken token
    )
    {
        await Gate.WaitAsync(token).ConfigureAwait(false);
        return new WhisperAccess();
    }

    /// <summary>
    /// Disposing twice would release the gate twice and let two callers in.
    /// </summary>
    public void Dispose() => Gate.Release();
}
