using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace QUAVARIO;

/// <summary>
/// OpenAI GPT-Realtime over WebSocket: text-only responses for reports, and the set-up of the
/// transcription session that RealtimeLiveTranscriber streams into. Each call opens its own
/// session, so no conversation carries over from one call to the next.
/// </summary>
public sealed class RealtimeClient : IDisposable, IAsyncDisposable
{
    private readonly AiSettings settings;
    private readonly Func<Uri, string, CancellationToken, Task<WebSocket>> connect;
    private readonly bool testing;
    private WebSocket? socket;
    public long InputTokens { get; private set; }
    public long OutputTokens { get; private set; }

    public RealtimeClient(AiSettings settings, Func<Uri, string, CancellationToken, Task<WebSocket>>? connector = null, bool testing = false)
    {
        RequireKey(settings);
        this.settings = settings.Copy();
        connect = connector ?? ConnectAsync;
        this.testing = testing;
    }

    public static void RequireKey(AiSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.ApiKey)) throw new InvalidOperationException("Bitte unter Konfiguration einen OpenAI-API-Key hinterlegen.");
    }

    /// <summary>A conversation message; the model's own earlier answers are output text.</summary>
    public static object TextItem(string role, string text) =>
        new { type = "message", role, content = new[] { new { type = role == "assistant" ? "output_text" : "input_text", text } } };

    /// <summary>
    /// Sends the instructions and items, asks for one response and gathers its text until
    /// response.done, whose usage is added to the totals.
    /// </summary>
    public async Task<string> RespondAsync(string instructions, object[] items, CancellationToken token)
    {
        try { return await RespondCoreAsync(instructions, items, token); }
        catch (WebSocketException) { throw new HttpRequestException("OpenAI GPT-Realtime ist nicht erreichbar. Internetverbindung, API-Key und Projektregion prüfen."); }
    }

    private async Task<string> RespondCoreAsync(string instructions, object[] items, CancellationToken token)
    {
        using var session = await OpenAsync(false, token);
        await SendAsync(session, SessionUpdate(settings, false, instructions), token);
        foreach (object item in items) await SendAsync(session, new { type = "conversation.item.create", item }, token);
        await SendAsync(session, new { type = "response.create" }, token);
        var text = new StringBuilder();
        while (true)
        {
            JsonElement message = await ReceiveAsync(session, token) ?? throw new IOException("GPT-Realtime hat die Verbindung vor dem Ende der Antwort geschlossen.");
            string? type = message.GetProperty("type").GetString();
            if (type == "response.output_text.delta") text.Append(message.GetProperty("delta").GetString());
            if (type != "response.done") continue;
            JsonElement response = message.GetProperty("response");
            if (response.TryGetProperty("usage", out JsonElement usage) && usage.ValueKind == JsonValueKind.Object)
            {
                InputTokens += usage.GetProperty("input_tokens").GetInt64();
                OutputTokens += usage.GetProperty("output_tokens").GetInt64();
            }
            // cancelled, failed and incomplete responses are not used, even with partial text.
            if (response.GetProperty("status").GetString() != "completed") throw new InvalidDataException("Die KI-Antwort ist unvollständig. Der bisherige Befund bleibt erhalten.");
            return text.ToString();
        }
    }

    /// <summary>
    /// Sets up the transcription session (testing) or the GPT-Realtime session and waits until the
    /// service confirms it with session.updated.
    /// </summary>
    public async Task TestConnectionAsync(CancellationToken token)
    {
        using var session = await OpenAsync(testing, token);
        await SendAsync(session, SessionUpdate(settings, testing, ""), token);
        while (true)
        {
            JsonElement message = await ReceiveAsync(session, token) ?? throw new IOException("GPT-Realtime hat die Verbindung geschlossen.");
            if (message.GetProperty("type").GetString() == "session.updated") return;
        }
    }

    private async Task<WebSocket> OpenAsync(bool transcription, CancellationToken token)
    {
        socket = await connect(Endpoint(settings, transcription), settings.ApiKey, token);
        return socket;
    }

    /// <summary>
    /// A transcription session is opened with intent=transcription and no model in the address;
    /// the model-based address only accepts conversation sessions.
    /// </summary>
    internal static Uri Endpoint(AiSettings settings, bool transcription) =>
        new("wss://" + (settings.Europe ? "eu.api.openai.com" : "api.openai.com") + "/v1/realtime?" + (transcription ? "intent=transcription" : "model=gpt-realtime"));

    /// <summary>
    /// gpt-live-transcribe takes no server turn detection, so turn_detection is null and the
    /// client commits each turn; languages replaces the older single language hint.
    /// </summary>
    internal static object SessionUpdate(AiSettings settings, bool transcription, string instructions) => transcription
        ? new
        {
            type = "session.update",
            session = new
            {
                type = "transcription",
                audio = new
                {
                    input = new
                    {
                        format = new { type = "audio/pcm", rate = 24000 },
                        transcription = new { model = "gpt-live-transcribe", prompt = settings.SpeechPrompt(), languages = new[] { "de" } },
                        turn_detection = (object?)null
                    }
                }
            }
        }
        : new { type = "session.update", session = new { type = "realtime", output_modalities = new[] { "text" }, instructions } };

    internal static async Task<WebSocket> ConnectAsync(Uri uri, string key, CancellationToken token)
    {
        var client = new ClientWebSocket();
        client.Options.SetRequestHeader("Authorization", "Bearer " + key);
        try { await client.ConnectAsync(uri, token); return client; }
        catch { client.Dispose(); throw; }
    }

    internal static Task SendAsync(WebSocket socket, object message, CancellationToken token) =>
        socket.SendAsync(new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(message)), WebSocketMessageType.Text, true, token);

    /// <summary>
    /// Returns the next event, or null once the service closes the connection. An error event, or
    /// a failed transcription, throws an IOException whose Data["RealtimeCode"] is the service's
    /// error code.
    /// </summary>
    internal static async Task<JsonElement?> ReceiveAsync(WebSocket socket, CancellationToken token)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        using JsonDocument document = JsonDocument.Parse(message.ToArray());
        JsonElement root = document.RootElement.Clone();
        if (root.GetProperty("type").GetString() is "error" or "conversation.item.input_audio_transcription.failed")
        {
            string code = root.GetProperty("error").TryGetProperty("code", out JsonElement value) ? value.ToString() : "";
            throw new IOException("OpenAI hat die GPT-Realtime-Sitzung abgelehnt" + (code.Length > 0 ? " (" + code + ")" : "") + ". API-Key, Modellberechtigung und Projektregion prüfen.") { Data = { ["RealtimeCode"] = code } };
        }
        return root;
    }

    /// <summary>Aborts a call that is still running.</summary>
    public void Dispose() => socket?.Dispose();

    public ValueTask DisposeAsync()
    {
        Dispose();
        return default;
    }
}
