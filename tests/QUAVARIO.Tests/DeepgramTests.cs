/*
 * Tests the Deepgram clients without network access. It covers endpoint query building, HTTP
 * failure texts, parsing of prerecorded replies, the batch upload through a stubbed HTTP handler,
 * and the live WebSocket transcriber driven by FakeSocket. Utterance, Reply and Result build the
 * JSON shapes the parsers read, and Settings supplies a test key and two medication names. RunLive
 * hands a live transcriber a socket factory, feeds it one chunk, then completes and disposes it.
 * Recorder collects progress reports in a ConcurrentQueue, so reports are gathered whichever
 * thread raises them.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;

namespace QUAVARIO.Tests;

public class DeepgramTests
{
    /// <summary>
    /// hints sets MedicationHints, which decides whether the names are sent as keyterm parameters.
    /// </summary>
    static AiSettings Settings(bool hints = false) => new() { DeepgramKey = "dg-test", MedicationHints = hints, MedicationNames = "Ramipril, Metformin" };

    /// <summary>
    /// FormattableString.Invariant keeps the decimal point in the times under any culture, so 4.5
    /// never becomes 4,5 under German settings.
    /// </summary>
    static string Utterance(double start, double end, string text, int speaker) => FormattableString.Invariant(
        $"{{\"start\":{start},\"end\":{end},\"transcript\":\"{text}\",\"speaker\":{speaker}}}");
    /// <summary>
    /// whole fills the channel-level transcript that Parse falls back to when the utterance list is
    /// empty.
    /// </summary>
    static string Reply(string utterances, string whole = "") =>
        $"{{\"results\":{{\"utterances\":[{utterances}],\"channels\":[{{\"alternatives\":[{{\"transcript\":\"{whole}\"}}]}}]}}}}";

    [Fact]
    public void EndpointQuery()
    {
        // With the EU host, medication hints and diarization, each name appears as its own keyterm
        // parameter after utterances and diarize. The streaming URI uses wss, the global host and
        // raw linear16 at 44100 Hz mono, with interim results and 300 ms endpointing, and omits
        // keyterms when hints are off.
        Assert.Equal("https://api.eu.deepgram.com/v1/listen?model=nova-3&language=de&punctuate=true&smart_format=true&utterances=true&diarize=true&keyterm=Ramipril&keyterm=Metformin",
            DeepgramTranscriber.Endpoint(Settings(true), false, true).ToString());
        var streaming = DeepgramTranscriber.Endpoint(new AiSettings { DeepgramEurope = false, MedicationHints = false }, true, false).ToString();
        Assert.Equal("wss://api.deepgram.com/v1/listen?model=nova-3&language=de&punctuate=true&smart_format=true&encoding=linear16&sample_rate=44100&channels=1&interim_results=true&endpointing=300", streaming);
    }

    [Theory]
    [InlineData(403, "API-Key")]
    [InlineData(402, "Guthaben")]
    [InlineData(429, "Anfragelimit")]
    [InlineData(400, "Audioformat")]
    [InlineData(503, "Dienst nicht verfügbar")]
    public void FailureTexts(int status, string text)
    {
        // Every text starts with the service name and HTTP status, followed by an explanation for
        // that status.
        Assert.StartsWith($"Deepgram · HTTP {status}: ", DeepgramTranscriber.Failure(status));
        Assert.Contains(text, DeepgramTranscriber.Failure(status));
    }

    [Fact]
    public void ParseUtterancesSpeakersFallbackAndInvalidTimes()
    {
        var track = Guid.NewGuid();
        // Three utterances arrive out of order and one is blank. Parse trims the text, drops the
        // blank one, sorts by start and stamps the track id on each turn. With diarization off,
        // every speaker becomes -1.
        string body = Reply(Utterance(4.5, 6, " Seit drei Tagen. ", 1) + "," + Utterance(0, 2, "  ", 0) + "," + Utterance(0.5, 3, "Was fehlt Ihnen?", 0), "ganz");
        var turns = DeepgramTranscriber.Parse(body, track, true);
        Assert.Equal([("Was fehlt Ihnen?", 0, 0.5), ("Seit drei Tagen.", 1, 4.5)], turns.Select(t => (t.Text, t.Speaker, t.Start)));
        Assert.All(turns, t => Assert.Equal(track, t.TrackId));
        Assert.All(DeepgramTranscriber.Parse(body, track, false), t => Assert.Equal(-1, t.Speaker));

        // Without utterances, the channel transcript becomes a single trimmed turn at 0 with
        // speaker -1. If that transcript is empty too, nothing is returned.
        var whole = Assert.Single(DeepgramTranscriber.Parse(Reply("", " Der ganze Text. "), track, true));
        Assert.Equal(("Der ganze Text.", -1, 0.0), (whole.Text, whole.Speaker, whole.Start));
        Assert.Empty(DeepgramTranscriber.Parse(Reply(""), track, true));

        // An end before the start, a negative start, missing result fields and non-JSON input each
        // throw InvalidDataException.
        foreach (var bad in new[] { Reply(Utterance(3, 2, "rückwärts", 0)), Reply(Utterance(-1, 2, "negativ", 0)), "{\"results\":{}}", "kein json" })
            Assert.Throws<InvalidDataException>(() => DeepgramTranscriber.Parse(bad, track, true));
    }

    [Fact]
    public async Task TranscribeAsyncThroughHandler()
    {
        // The constructor refuses settings without a Deepgram key.
        Assert.Throws<InvalidOperationException>(() => new DeepgramTranscriber(new AiSettings()));
        string wav = Path.Combine(Path.GetTempPath(), $"quavario-dg-{Guid.NewGuid():N}.wav");
        File.WriteAllBytes(wav, [1, 2, 3, 4]);
        try
        {
            string? seen = null;
            using var ok = new DeepgramTranscriber(Settings(), new ReplyHandler(r =>
            {
                // Captures the authorization header, content type, body length and URI, so one
                // comparison checks the whole request.
                seen = $"{r.Headers.Authorization} {r.Content!.Headers.ContentType} {r.Content.ReadAsByteArrayAsync().Result.Length} {r.RequestUri}";
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Reply(Utterance(0, 1, "Guten Tag", 2))) };
            }));
            var track = Guid.NewGuid();
            var turn = Assert.Single(await ok.TranscribeAsync(track, wav, true, null, CancellationToken.None));
            Assert.Equal(("Guten Tag", 2, track), (turn.Text, turn.Speaker, turn.TrackId));
            // The key is sent with the Token scheme, the file's 4 bytes are posted as audio/wav,
            // and diarize true selects the diarizing endpoint.
            Assert.Equal("Token dg-test audio/wav 4 " + DeepgramTranscriber.Endpoint(Settings(), false, true), seen);

            // A non-success status becomes InvalidOperationException carrying Failure's text for
            // that status.
            using var refused = new DeepgramTranscriber(Settings(), new ReplyHandler(_ => new HttpResponseMessage((HttpStatusCode)402)));
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => refused.TranscribeAsync(track, wav, false, null, CancellationToken.None));
            Assert.Equal(DeepgramTranscriber.Failure(402), error.Message);

            // A thrown HttpRequestException is turned into an InvalidOperationException that says
            // the service is unreachable.
            using var offline = new DeepgramTranscriber(Settings(), new ReplyHandler(_ => throw new HttpRequestException("weg")));
            error = await Assert.ThrowsAsync<InvalidOperationException>(() => offline.TranscribeAsync(track, wav, false, null, CancellationToken.None));
            Assert.Contains("nicht erreichbar", error.Message);
        }
        finally { File.Delete(wav); }
    }

    sealed class Recorder : IProgress<string>
    {
        public ConcurrentQueue<string> Items { get; } = new();
        public void Report(string value) => Items.Enqueue(value);
    }

    // Plays the given server messages, then closes once the client sends CloseStream.
    sealed class FakeSocket(params string[] messages) : WebSocket
    {
        /// <summary>
        /// Scripted messages are handed out one per ReceiveAsync call, in order, and dequeued under
        /// a lock.
        /// </summary>
        readonly Queue<string> pending = new(messages);
        /// <summary>
        /// Completes once the client sends CloseStream. RunContinuationsAsynchronously stops the
        /// waiting receive from resuming inline inside SendAsync.
        /// </summary>
        readonly TaskCompletionSource<bool> closeStream = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public List<byte> Audio { get; } = [];
        public List<string> Controls { get; } = [];
        public override WebSocketCloseStatus? CloseStatus => null;
        public override string? CloseStatusDescription => null;
        /// <summary>
        /// State stays Open throughout, so the end of the stream is signalled only by the Close
        /// result from ReceiveAsync.
        /// </summary>
        public override WebSocketState State => WebSocketState.Open;
        public override string? SubProtocol => null;
        public override void Abort() { }
        public override Task CloseAsync(WebSocketCloseStatus s, string? d, CancellationToken t) => Task.CompletedTask;
        public override Task CloseOutputAsync(WebSocketCloseStatus s, string? d, CancellationToken t) => Task.CompletedTask;
        public override void Dispose() { }

        public override async Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken token)
        {
            string? next;
            lock (pending) next = pending.Count > 0 ? pending.Dequeue() : null;
            // When the script is used up, the receive waits for CloseStream. Cancellation cancels
            // that wait, so the await throws instead of returning Close.
            if (next is null)
            {
                using (token.Register(() => closeStream.TrySetCanceled()))
                    await closeStream.Task;
                return new WebSocketReceiveResult(0, WebSocketMessageType.Close, true);
            }
            // Each message is written into the caller's buffer as one complete text frame.
            int count = Encoding.UTF8.GetBytes(next, 0, next.Length, buffer.Array!, buffer.Offset);
            return new WebSocketReceiveResult(count, WebSocketMessageType.Text, true);
        }

        public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType type, bool end, CancellationToken token)
        {
            // Binary frames are collected as audio and text frames as control messages, and the
            // CloseStream check runs after every send.
            if (type == WebSocketMessageType.Binary) Audio.AddRange(buffer);
            else Controls.Add(Encoding.UTF8.GetString(buffer.Array!, buffer.Offset, buffer.Count));
            if (Controls.Contains("{\"type\":\"CloseStream\"}")) closeStream.TrySetResult(true);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// is_final false marks an interim hypothesis that a later result may replace.
    /// </summary>
    static string Result(string text, bool final) =>
        $"{{\"type\":\"Results\",\"is_final\":{(final ? "true" : "false")},\"channel\":{{\"alternatives\":[{{\"transcript\":\"{text}\"}}]}}}}";

    static async Task<(Recorder Text, Recorder Status, bool Success)> RunLive(FakeSocket socket, Action<Uri, string>? onConnect = null)
    {
        var text = new Recorder();
        var status = new Recorder();
        // The factory records the URI and key, ignores its third argument and returns the fake
        // socket.
        var live = new DeepgramLiveTranscriber(Settings(), text, status, (uri, key, _) =>
        {
            onConnect?.Invoke(uri, key);
            return Task.FromResult<WebSocket>(socket);
        });
        // Only the first 3 of the 4 bytes are valid, so the socket must receive exactly 7, 8 and
        // 9.
        live.AddAudio([7, 8, 9, 10], 3);
        // The fake returns its Close frame only after CloseStream arrives, so this run can end
        // only if completion sends it.
        await live.CompleteAsync();
        await live.DisposeAsync();
        return (text, status, live.CompletedSuccessfully);
    }

    [Fact]
    public async Task LiveTranscriberReplacesInterimAndKeepsFinals()
    {
        // The Metadata message between the results must produce no text.
        var socket = new FakeSocket(Result("Guten", false), Result("Guten Tag.", true), "{\"type\":\"Metadata\"}",
            Result("Wie geht", false), Result("Wie geht es Ihnen?", true));
        string? connected = null;
        var (text, _, success) = await RunLive(socket, (uri, key) => connected = $"{uri.Scheme} {key}");

        Assert.True(success);
        Assert.Equal("wss dg-test", connected);
        Assert.Equal(new byte[] { 7, 8, 9 }, socket.Audio);
        string nl = Environment.NewLine;
        // Every report holds the full text so far. An interim replaces the previous interim, a
        // final is kept with a line break appended, and the next interim follows the kept finals.
        Assert.Equal(["Guten", "Guten Tag." + nl, "Guten Tag." + nl + "Wie geht", "Guten Tag." + nl + "Wie geht es Ihnen?" + nl], text.Items);
    }

    [Fact]
    public async Task LiveTranscriberStopsOnErrorMessage()
    {
        // After an Error message no later result is reported, the run counts as unsuccessful, and
        // a status reports the interruption.
        var (text, status, success) = await RunLive(new FakeSocket(Result("Hallo", false), "{\"type\":\"Error\"}", Result("danach", true)));
        Assert.False(success);
        Assert.Equal(["Hallo"], text.Items);
        Assert.Contains(status.Items, s => s.StartsWith("Deepgram-Live-Erkennung unterbrochen"));
    }
}
