// Plain stand-in for the OpenAI service (api.openai.com / eu.api.openai.com), compiled only into
// the tests. It replaces GET /v1/models/{id} and POST /v1/responses (as the HttpMessageHandler)
// and the Realtime WebSocket (ConnectAsync as the connector, an in-memory WebSocket speaking the
// realtime events). It runs no model; every answer is computed from the request:
// - JSON-schema requests: each numbered source passage ("[id] (speaker) text" lines, or the JSON
//   statement list) goes by its words to one section of the schema it was sent and is cited there
//   by its id; an answer goes with the question before it;
// - realtime transcription: one word "Laut(n ms)" per voiced stretch of the audio received,
//   completed per committed turn;
// - usage: the whitespace-separated words of the input and of the answer.
// Only the key it was created with is accepted, for a project with European data residency:
// another key gets invalid_api_key and api.openai.com gets incorrect_hostname (HTTP 401 body, or a
// realtime error event followed by closing the connection).
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace QUAVARIO.Stubs;

public sealed class OpenAiStandIn : HttpMessageHandler
{
    const string Symptoms = @"\w*(?:schmerz|fieber|husten|schnupfen|übelkeit|schwindel|beschwerden)\w*";
    const string Plan = @"empfehle|verordne|verschreibe|rezept|krankschreib|kommen Sie wieder";
    /// <summary>A passage goes to the first of these sections in the schema whose words it contains.</summary>
    static readonly (string Section, string Words)[] Sections =
    [
        ("Kontaktgrund", @"führt Sie|Anliegen|komme wegen"),
        ("Allergien", @"allergi|unverträglich"),
        ("Tabak", @"\brauch|zigarett|tabak"),
        ("RR", @"blutdruck"),
        ("Therapie", Plan), ("Vorgehen", Plan),
        ("Medikamente", @"medikament|tablette|\bnehme\b"),
        ("FruehereKrankheiten", @"vorerkrank|früher|operiert|operation"),
        ("Befund", @"gerötet|untersuch|abgehört|rachen|lunge|temperatur|puls|gemessen"),
        ("Beurteilung", @"infekt|diagnose|verdacht|spricht für|handelt sich"),
        ("AktuellerZustand", Symptoms), ("Anamnese", Symptoms)
    ];
    readonly string apiKey;

    public OpenAiStandIn(string apiKey) => this.apiKey = apiKey;

    public Task<WebSocket> ConnectAsync(Uri uri, string key, CancellationToken token) => Task.FromResult<WebSocket>(new Session(this, uri, key));

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        string path = request.RequestUri!.AbsolutePath;
        if (Refusal(request.RequestUri, request.Headers.Authorization?.Parameter) is { } error) return Json(HttpStatusCode.Unauthorized, new { error });
        // Any model id is reported as an existing model with created 0, whereas the service
        // answers 404 for a model it does not know.
        if (request.Method == HttpMethod.Get && path.StartsWith("/v1/models/"))
            return Json(HttpStatusCode.OK, new { id = Uri.UnescapeDataString(path.Substring("/v1/models/".Length)), @object = "model", created = 0, owned_by = "openai" });
        if (request.Method != HttpMethod.Post || path != "/v1/responses")
            return Json(HttpStatusCode.NotFound, new { error = Error("unknown_url", "Unknown request URL: " + path) });
        using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync());
        var input = body.RootElement.GetProperty("input").EnumerateArray().Select(m => (Role: m.GetProperty("role").GetString()!, Text: m.GetProperty("content").GetString()!)).ToList();
        // Only the schema and the first user message are read; the model and every other request
        // field are ignored, and a request without text.format.schema throws here, while the
        // service accepts it.
        string text = Answer(body.RootElement.GetProperty("text").GetProperty("format").GetProperty("schema"), input.First(m => m.Role == "user").Text);
        int inputTokens = input.Sum(m => Tokens(m.Text)), outputTokens = Tokens(text);
        return Json(HttpStatusCode.OK, new
        {
            id = "resp_" + Guid.NewGuid().ToString("N"), @object = "response", status = "completed",
            output = new[] { new { type = "message", role = "assistant", status = "completed", content = new[] { new { type = "output_text", text } } } },
            usage = new { input_tokens = inputTokens, output_tokens = outputTokens, total_tokens = inputTokens + outputTokens }
        });
    }

    object? Refusal(Uri uri, string? key) =>
        key != apiKey ? Error("invalid_api_key", "Incorrect API key provided.")
        : uri.Host != "eu.api.openai.com" ? Error("incorrect_hostname", "This project can only be accessed through eu.api.openai.com.")
        : null;

    static object Error(string code, string message) => new { type = "invalid_request_error", code, message, param = (string?)null };

    static HttpResponseMessage Json(HttpStatusCode status, object body) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };

    static int Tokens(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>Fills every property of the schema with the passages routed to it.</summary>
    static string Answer(JsonElement schema, string source)
    {
        var passages = new Dictionary<int, string>();
        foreach (string line in source.Split('\n'))
        {
            var numbered = Regex.Match(line, @"^\[(\d+)\] \(.*?\) (.*)$");
            if (numbered.Success && !passages.ContainsKey(int.Parse(numbered.Groups[1].Value)))
                passages[int.Parse(numbered.Groups[1].Value)] = numbered.Groups[2].Value.Trim();
            if (!line.StartsWith("[{")) continue;
            using var list = JsonDocument.Parse(line);
            foreach (var passage in list.RootElement.EnumerateArray())
                passages[passage.GetProperty("Id").GetInt32()] = passage.GetProperty("Text").GetString()!;
        }
        var properties = schema.GetProperty("properties").EnumerateObject().ToList();
        var routes = properties.ToDictionary(p => p.Name, _ => new List<int>());
        string? previous = null;
        foreach (var passage in passages.OrderBy(p => p.Key))
        {
            string? section = previous != null && passages[passage.Key - 1].EndsWith("?") ? previous
                : Sections.FirstOrDefault(s => routes.ContainsKey(s.Section) && Regex.IsMatch(passage.Value, s.Words, RegexOptions.IgnoreCase)).Section;
            if (section != null) routes[section].Add(passage.Key);
            previous = section;
        }
        var answer = new Dictionary<string, object>();
        foreach (var property in properties)
        {
            var ids = routes[property.Name];
            answer[property.Name] = property.Value.GetProperty("type").GetString() == "object"
                ? (object)new { text = string.Join(" ", ids.Select(id => passages[id]).Where(text => !text.EndsWith("?"))), evidenceIds = ids }
                : property.Value.GetProperty("items").GetProperty("type").GetString() == "object"
                    ? ids.Select(id => Symptom(id, passages)).Where(symptom => symptom != null).ToArray()
                    : ids;
        }
        return JsonSerializer.Serialize(answer);
    }

    static object? Symptom(int id, Dictionary<int, string> passages)
    {
        var symptom = Regex.Match(passages[id], Symptoms, RegexOptions.IgnoreCase);
        var duration = Regex.Match(passages[id], @"seit \w+ \w+", RegexOptions.IgnoreCase);
        int[] evidenceIds = passages[id].EndsWith("?") && passages.ContainsKey(id + 1) ? [id, id + 1] : [id];
        return symptom.Success ? new { id, symptom = symptom.Value, durationId = duration.Success ? id : 0, duration = duration.Value, evidenceIds } : null;
    }

    /// <summary>The realtime path has no schema field: the schema is the JSON object that ends the instructions.</summary>
    static JsonElement Schema(string instructions)
    {
        for (int i = instructions.IndexOf('{'); i >= 0; i = instructions.IndexOf('{', i + 1))
            try
            {
                using var schema = JsonDocument.Parse(instructions.Substring(i));
                return schema.RootElement.Clone();
            }
            catch (JsonException) { }
        throw new InvalidDataException("No JSON schema in the instructions.");
    }

    /// <summary>The service side of one realtime connection; its events wait in a queue for the client.</summary>
    sealed class Session : WebSocket
    {
        readonly Uri uri;
        readonly bool refused;
        readonly Channel<byte[]> events = Channel.CreateUnbounded<byte[]>();
        WebSocketState state = WebSocketState.Open;
        byte[]? current;
        int offset;
        string instructions = "";
        readonly List<(string Role, string Text)> items = [];
        // Transcription: 20 ms frames of 480 samples; a voiced stretch ends after 10 quiet frames.
        readonly List<string> words = [];
        double energy;
        int samples, voiced, quiet, buffered, item;

        public Session(OpenAiStandIn service, Uri uri, string key)
        {
            this.uri = uri;
            var error = service.Refusal(uri, key);
            refused = error != null;
            Emit(refused ? new { type = "error", error } : (object)new { type = "session.created" });
            // An empty message stands for the close frame.
            if (refused) events.Writer.TryWrite([]);
        }

        void Emit(object message) => events.Writer.TryWrite(JsonSerializer.SerializeToUtf8Bytes(message));

        public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken token)
        {
            // Each call is handled as one whole message: messageType and endOfMessage are ignored,
            // so a message sent in several frames, which ClientWebSocket allows, is parsed piece
            // by piece here.
            if (state != WebSocketState.Open) throw new WebSocketException(WebSocketError.InvalidState);
            if (!refused) Handle(Encoding.UTF8.GetString(buffer.Array!, buffer.Offset, buffer.Count));
            return Task.CompletedTask;
        }

        void Handle(string message)
        {
            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            // Event types not listed below are silently ignored, whereas the service answers an
            // unknown type with an error event.
            switch (root.GetProperty("type").GetString())
            {
                case "session.update":
                    var session = root.GetProperty("session");
                    // As at the service, only the intent=transcription address takes a transcription session.
                    if ((session.GetProperty("type").GetString() == "transcription") != uri.Query.Contains("intent=transcription"))
                        Emit(new { type = "error", error = Error("invalid_value", "Passing a transcription session update event to a realtime session is not allowed.") });
                    else
                    {
                        if (session.TryGetProperty("instructions", out var text)) instructions = text.GetString()!;
                        Emit(new { type = "session.updated", session });
                    }
                    break;
                case "conversation.item.create":
                    var conversationItem = root.GetProperty("item");
                    items.Add((conversationItem.GetProperty("role").GetString()!, conversationItem.GetProperty("content")[0].GetProperty("text").GetString()!));
                    break;
                case "response.create":
                    // Only text deltas of up to 500 characters and response.done are emitted; the
                    // service also sends events such as response.created before the deltas.
                    string answer = Answer(Schema(instructions), items.First(i => i.Role == "user").Text), id = "resp_" + Guid.NewGuid().ToString("N");
                    for (int i = 0; i < answer.Length; i += 500)
                        Emit(new { type = "response.output_text.delta", response_id = id, delta = answer.Substring(i, Math.Min(500, answer.Length - i)) });
                    int input = Tokens(instructions) + items.Sum(i => Tokens(i.Text)), output = Tokens(answer);
                    Emit(new { type = "response.done", response = new { id, @object = "realtime.response", status = "completed", usage = new { total_tokens = input + output, input_tokens = input, output_tokens = output } } });
                    break;
                case "input_audio_buffer.append":
                    byte[] pcm = Convert.FromBase64String(root.GetProperty("audio").GetString()!);
                    buffered += pcm.Length / 2;
                    for (int i = 0; i + 1 < pcm.Length; i += 2)
                    {
                        energy += (double)BitConverter.ToInt16(pcm, i) * BitConverter.ToInt16(pcm, i);
                        if (++samples < 480) continue;
                        bool loud = energy / samples > 655 * 655;
                        energy = samples = 0;
                        if (loud) { voiced++; quiet = 0; }
                        else if (voiced > 0 && ++quiet == 10) EndStretch();
                    }
                    break;
                case "input_audio_buffer.commit":
                    if (buffered < 2400)
                    {
                        Emit(new { type = "error", error = Error("input_audio_buffer_commit_empty", "Error committing input audio buffer: buffer too small. Expected at least 100ms of audio.") });
                        break;
                    }
                    if (voiced > 0) EndStretch();
                    Emit(new { type = "input_audio_buffer.committed", item_id = "item_" + item });
                    Emit(new { type = "conversation.item.input_audio_transcription.completed", item_id = "item_" + item, content_index = 0, transcript = string.Join(" ", words), usage = new { type = "duration", seconds = buffered / 24000.0 } });
                    words.Clear();
                    buffered = 0;
                    item++;
                    break;
            }
        }

        void EndStretch()
        {
            words.Add($"Laut({voiced * 20} ms)");
            Emit(new { type = "conversation.item.input_audio_transcription.delta", item_id = "item_" + item, content_index = 0, delta = (words.Count > 1 ? " " : "") + words[^1] });
            voiced = quiet = 0;
        }

        public override async Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken token)
        {
            current ??= await events.Reader.ReadAsync(token);
            if (current.Length == 0)
            {
                state = state == WebSocketState.CloseSent ? WebSocketState.Closed : WebSocketState.CloseReceived;
                return new WebSocketReceiveResult(0, WebSocketMessageType.Close, true, WebSocketCloseStatus.NormalClosure, "");
            }
            int count = Math.Min(buffer.Count, current.Length - offset);
            Array.Copy(current, offset, buffer.Array!, buffer.Offset, count);
            offset += count;
            bool end = offset == current.Length;
            if (end) (current, offset) = (null, 0);
            return new WebSocketReceiveResult(count, WebSocketMessageType.Text, end);
        }

        /// <summary>The service answers the client's close frame with its own.</summary>
        public override Task CloseOutputAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken token)
        {
            state = WebSocketState.CloseSent;
            events.Writer.TryWrite([]);
            return Task.CompletedTask;
        }

        public override Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken token) => CloseOutputAsync(closeStatus, statusDescription, token);
        /// <summary>
        /// Abort and Dispose only change State; a ReceiveAsync already waiting on the queue goes on
        /// waiting until its token is cancelled, whereas ClientWebSocket ends pending operations.
        /// </summary>
        public override void Abort() => state = WebSocketState.Aborted;
        public override void Dispose() => state = WebSocketState.Closed;
        /// <summary>
        /// CloseStatus stays null even after the close frame, unlike ClientWebSocket, which reports
        /// the status it received.
        /// </summary>
        public override WebSocketCloseStatus? CloseStatus => null;
        public override string? CloseStatusDescription => null;
        public override WebSocketState State => state;
        public override string? SubProtocol => null;
    }
}
