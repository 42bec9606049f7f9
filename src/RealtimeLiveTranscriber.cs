using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace QUAVARIO;

/// <summary>
/// Live transcription with OpenAI gpt-live-transcribe. The 44.1 kHz recording is resampled to the
/// 24 kHz PCM16 the service takes; a turn is committed after a pause, and each finished turn
/// becomes one line of the confirmed text.
/// </summary>
public sealed class RealtimeLiveTranscriber : ILiveTranscriber, IAsyncDisposable
{
    private readonly Task worker;
    private readonly IProgress<string> status;
    private int completed;
    private int disposed;
    /// <summary>
    /// Starts at 1 for the sending side; every commit adds one and every finished transcription
    /// takes one off, so it reaches 0 once the audio is sent and every turn is transcribed.
    /// </summary>
    private int pending = 1;
    private readonly TaskCompletionSource transcribed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public bool CompletedSuccessfully { get; private set; }
    /// <summary>
    /// Single reader and single writer: only AddAudio writes and only RunAsync reads.
    /// </summary>
    private readonly Channel<byte[]> audio = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(300) { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait });
    private readonly CancellationTokenSource stop = new();

    public RealtimeLiveTranscriber(AiSettings settings, IProgress<string> text, IProgress<string> status, Func<Uri, string, CancellationToken, Task<WebSocket>>? connect = null)
    {
        RealtimeClient.RequireKey(settings);
        this.status = status;
        var snapshot = settings.Copy();
        worker = Task.Run(() => RunAsync(snapshot, text, connect ?? RealtimeClient.ConnectAsync));
    }

    /// <summary>
    /// A full channel means the socket cannot keep up, so live transcription stops for good instead
    /// of blocking the recording thread. The buffer is copied because the caller reuses it.
    /// </summary>
    public void AddAudio(byte[] buffer, int count)
    {
        if (Volatile.Read(ref completed) != 0 || worker.IsCompleted || count == 0) return;
        if (!audio.Writer.TryWrite(buffer.AsSpan(0, count).ToArray()))
        {
            Interlocked.Exchange(ref completed, 1);
            audio.Writer.TryComplete();
            stop.Cancel();
            status.Report("GPT-Realtime-Live-Erkennung zu langsam. Aufnahme läuft weiter; keine automatische Auswertung des unvollständigen Textes.");
        }
    }

    /// <summary>
    /// Up to 25 seconds are allowed for the queued audio to be sent and the last transcripts to
    /// arrive before the worker is cancelled.
    /// </summary>
    public async Task CompleteAsync()
    {
        Interlocked.Exchange(ref completed, 1);
        audio.Writer.TryComplete();
        stop.CancelAfter(TimeSpan.FromSeconds(25));
        await worker.ConfigureAwait(false);
    }

    /// <summary>
    /// No connection is opened until the first audio arrives. If the recording ends without any
    /// audio, the worker returns without reporting success.
    /// </summary>
    private async Task RunAsync(AiSettings settings, IProgress<string> text, Func<Uri, string, CancellationToken, Task<WebSocket>> connect)
    {
        Task? receiver = null;
        try
        {
            var token = stop.Token;
            if (!await audio.Reader.WaitToReadAsync(token)) return;
            using var opening = CancellationTokenSource.CreateLinkedTokenSource(token);
            opening.CancelAfter(TimeSpan.FromSeconds(15));
            using var socket = await connect(RealtimeClient.Endpoint(settings, true), settings.ApiKey, opening.Token);
            await RealtimeClient.SendAsync(socket, RealtimeClient.SessionUpdate(settings, true, ""), token);
            status.Report("GPT-Realtime · Live-Audio wird online übertragen …");
            receiver = ReceiveAsync(socket, text, token);
            var recorded = new BufferedWaveProvider(new WaveFormat(44100, 16, 1)) { ReadFully = false };
            var resampler = new WdlResamplingSampleProvider(recorded.ToSampleProvider(), 24000);
            var samples = new float[4800];
            // Bytes of the recording since the turn's first loud buffer, and since its last one.
            int turn = 0, quiet = 0;
            Task<bool>? available = null;
            while (true)
            {
                available ??= audio.Reader.WaitToReadAsync(token).AsTask();
                if (await Task.WhenAny(available, receiver) == receiver)
                {
                    await receiver;
                    throw new IOException("Live-Verbindung vorzeitig beendet.");
                }
                if (!await available) break;
                available = null;
                while (audio.Reader.TryRead(out var chunk))
                {
                    recorded.AddSamples(chunk, 0, chunk.Length);
                    using var pcm = new MemoryStream();
                    int count;
                    while ((count = resampler.Read(samples, 0, samples.Length)) > 0)
                        for (int i = 0; i < count; i++)
                        {
                            short sample = (short)Math.Round(Math.Clamp(samples[i], -1f, 1f) * short.MaxValue);
                            pcm.WriteByte((byte)sample);
                            pcm.WriteByte((byte)(sample >> 8));
                        }
                    if (pcm.Length > 0)
                        await RealtimeClient.SendAsync(socket, new { type = "input_audio_buffer.append", audio = Convert.ToBase64String(pcm.ToArray()) }, token);
                    // A buffer counts as loud above an RMS of about -36 dBFS. A turn ends after
                    // 0.7 s below that, or after 30 s of audio.
                    double energy = 0;
                    for (int i = 0; i + 1 < chunk.Length; i += 2) energy += (double)BitConverter.ToInt16(chunk, i) * BitConverter.ToInt16(chunk, i);
                    if (energy / Math.Max(1, chunk.Length / 2) > 500 * 500) { quiet = 0; turn += chunk.Length; }
                    else if (turn > 0) { quiet += chunk.Length; turn += chunk.Length; }
                    if (turn > 0 && (quiet >= 44100 * 2 * 7 / 10 || turn >= 44100 * 2 * 30))
                    {
                        await CommitAsync(socket, token);
                        turn = quiet = 0;
                    }
                }
            }
            if (turn > 0) await CommitAsync(socket, token);
            if (Interlocked.Decrement(ref pending) == 0) transcribed.TrySetResult();
            if (await Task.WhenAny(transcribed.Task, receiver) == receiver)
            {
                await receiver;
                throw new IOException("Live-Verbindung vorzeitig beendet.");
            }
            // The service answers the close frame after any event still on its way, so an error
            // sent late still counts.
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", token);
            await receiver;
            CompletedSuccessfully = true;
        }
        catch (Exception)
        {
            status.Report("GPT-Realtime-Live-Erkennung unterbrochen. API-Key, Region und Verbindung prüfen. Die Aufnahme läuft weiter; keine automatische Auswertung des unvollständigen Textes.");
        }
        finally
        {
            Interlocked.Exchange(ref completed, 1);
            stop.Cancel();
            audio.Writer.TryComplete();
            if (receiver != null) try { await receiver; } catch { }
        }
    }

    private Task CommitAsync(WebSocket socket, CancellationToken token)
    {
        Interlocked.Increment(ref pending);
        return RealtimeClient.SendAsync(socket, new { type = "input_audio_buffer.commit" }, token);
    }

    /// <summary>
    /// Finished turns are kept in the confirmed text, one line each; the deltas of turns still
    /// open are appended per item in arrival order, so the next event replaces them.
    /// </summary>
    private async Task ReceiveAsync(WebSocket socket, IProgress<string> text, CancellationToken token)
    {
        var confirmed = new StringBuilder();
        var interim = new List<(string Item, string Text)>();
        while (await RealtimeClient.ReceiveAsync(socket, token) is JsonElement message)
        {
            string? type = message.GetProperty("type").GetString();
            if (type is not ("conversation.item.input_audio_transcription.delta" or "conversation.item.input_audio_transcription.completed")) continue;
            string item = message.GetProperty("item_id").GetString() ?? "";
            int index = interim.FindIndex(entry => entry.Item == item);
            if (type.EndsWith(".delta"))
            {
                string delta = message.GetProperty("delta").GetString() ?? "";
                if (index < 0) interim.Add((item, delta));
                else interim[index] = (item, interim[index].Text + delta);
            }
            else
            {
                if (index >= 0) interim.RemoveAt(index);
                string transcript = message.GetProperty("transcript").GetString() ?? "";
                if (!string.IsNullOrWhiteSpace(transcript)) confirmed.AppendLine(transcript.Trim());
                if (Interlocked.Decrement(ref pending) == 0) transcribed.TrySetResult();
            }
            text.Report(confirmed + string.Concat(interim.Select(entry => entry.Text)));
        }
    }

    /// <summary>
    /// Only the first call does any work. The worker is awaited before the token source is
    /// disposed, because the worker still uses that source.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        Interlocked.Exchange(ref completed, 1);
        audio.Writer.TryComplete();
        stop.Cancel();
        await worker.ConfigureAwait(false);
        stop.Dispose();
    }
}
