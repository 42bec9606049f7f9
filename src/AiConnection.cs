/*
 * Wraps one HttpClient that talks either to the OpenAI API or to a local OpenAI-compatible server,
 * chosen once at construction. When realtime is requested for OpenAI, completions go through a
 * lazily created RealtimeClient instead. CompleteAsync sends chat messages along with a required
 * JSON schema and returns the model's JSON text. It turns transport failures, error statuses and
 * incomplete answers into exceptions with user-facing messages. Requests and the token counters
 * accumulate over the object's whole lifetime. Dispose releases the realtime client and the HTTP
 * client.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;

namespace QUAVARIO;

public sealed class AiConnection : IDisposable {
    private readonly HttpClient client;
    private readonly string? diagnosticDirectory;
    private readonly AiSettings? realtimeSettings;
    private readonly Func<Uri, string, CancellationToken, Task<WebSocket>>? realtimeConnector;
    private RealtimeClient? realtimeClient;
    public bool IsRealtime => realtimeSettings is not null;
    public bool IsOpenAi { get; }
    public long InputTokens { get; private set; }
    public long OutputTokens { get; private set; }
    public int Requests { get; private set; }

    /// <summary>
    /// IsOpenAi is true only when settings are given and local is false. With null settings, the
    /// default AiSettings local address is used and no token is sent. Realtime is honoured only on
    /// the OpenAI path. An OpenAI connection without a non-blank API key fails here, before any
    /// request is made.
    /// </summary>
    public AiConnection(AiSettings? settings = null, HttpMessageHandler? handler = null, bool local = false, string? diagnosticDirectory = null, bool realtime = false, Func<Uri, string, CancellationToken, Task<WebSocket>>? realtimeConnector = null) {
        this.diagnosticDirectory = diagnosticDirectory;
        IsOpenAi = settings is not null && !local;
        realtimeSettings = IsOpenAi && realtime ? settings!.Copy() : null;
        this.realtimeConnector = realtimeConnector;
        string key = IsOpenAi ? settings!.ApiKey : settings?.LocalToken ?? "";
        if (IsOpenAi && string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("Bitte unter Konfiguration einen OpenAI-API-Key hinterlegen.");
        // An injected handler is used as is. The default handler uses the system proxy only for
        // OpenAI, so local-server traffic goes direct, and it never follows redirects.
        handler ??= new HttpClientHandler { UseProxy = IsOpenAi, AllowAutoRedirect = false };
        client = new HttpClient(handler) {
            BaseAddress = IsOpenAi ? new Uri(settings!.Europe ? "https://eu.api.openai.com/v1/" : "https://api.openai.com/v1/") : (settings ?? new AiSettings()).LocalBaseAddress(),
            Timeout = TimeSpan.FromMinutes(8)
        };
        // An empty local token means no Authorization header is sent at all.
        if (key.Length > 0) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
    }

    /// <summary>
    /// Only valid for a local server. Reads data[].id from the models listing and drops every id
    /// containing "embed" in any case. For example, ids ["qwen", "text-Embedding-3"] return
    /// ["qwen"]. A missing data or id property throws from GetProperty.
    /// </summary>
    public async Task<string[]> GetModelsAsync(CancellationToken token) {
        if (IsOpenAi) throw new InvalidOperationException("Modellliste ist für LM Studio vorgesehen.");
        using HttpResponseMessage response = await client.GetAsync("models", token);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"LM Studio · HTTP {(int)response.StatusCode}. Serveradresse, Zugriffstoken und Berechtigungen prüfen.");
        using JsonDocument document = ParseServerResponse(await response.Content.ReadAsStringAsync(token));
        return document.RootElement.GetProperty("data").EnumerateArray().Select(element => element.GetProperty("id").GetString()!).Where(id => !id.Contains("embed", StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    public async Task<string> CompleteAsync(string model, List<object> messages, object schema, string name, CancellationToken token, int localMaxTokens = 8000) {
        token.ThrowIfCancellationRequested();
        // Each message is serialized to JSON and must carry string role and content properties.
        // System and developer texts are joined, one per line, into the instructions, and every
        // other message becomes a conversation item. The schema is appended to the instructions as
        // plain text because this path has no structured-output field. The RealtimeClient's
        // counters span all calls, so only the difference from before this call is added here.
        // Requests is counted only after RespondAsync returns.
        if (IsRealtime) {
            if (model != "gpt-realtime") throw new InvalidOperationException("Für diesen Zugang muss gpt-realtime ausgewählt sein.");
            string instructions = "";
            List<object> items = new();
            foreach (object item in messages) {
                JsonElement element = JsonSerializer.SerializeToElement(item);
                string role = element.GetProperty("role").GetString()!;
                string text = element.GetProperty("content").GetString()!;
                if (role is "system" or "developer") instructions += text + "\n";
                else items.Add(RealtimeClient.TextItem(role, text));
            }
            instructions += "\nAntworte ausschließlich mit einem vollständigen JSON-Objekt, ohne Markdown. Halte dieses JSON-Schema ein: " + JsonSerializer.Serialize(schema);
            realtimeClient ??= new RealtimeClient(realtimeSettings!, realtimeConnector);
            long inputBefore = realtimeClient.InputTokens, outputBefore = realtimeClient.OutputTokens;
            string result = await realtimeClient.RespondAsync(instructions, items.ToArray(), token);
            Requests++;
            InputTokens += realtimeClient.InputTokens - inputBefore;
            OutputTokens += realtimeClient.OutputTokens - outputBefore;
            if (string.IsNullOrWhiteSpace(result)) throw Incomplete();
            return result;
        }
        // The OpenAI body targets the Responses endpoint with store=false, an output cap of 8000
        // tokens and a strict json_schema under text.format. The local body targets chat
        // completions with temperature 0, neutral penalties, streaming off and localMaxTokens as
        // the cap.
        object body = IsOpenAi
            ? new { model, input = messages, store = false, max_output_tokens = 8000, text = new { format = new { type = "json_schema", name, strict = true, schema } } }
            : new Dictionary<string, object?> {
                ["model"] = model,
                ["temperature"] = 0,
                ["max_tokens"] = localMaxTokens,
                ["presence_penalty"] = 0,
                ["frequency_penalty"] = 0,
                ["repeat_penalty"] = 1,
                ["stream"] = false,
                ["messages"] = messages,
                ["response_format"] = new { type = "json_schema", json_schema = new { name, strict = true, schema } }
            };
        // For these local models, reasoning is switched off and the cap is forced to 4000,
        // overriding localMaxTokens. For example, a model named "Qwen3.5-7B" matches because the
        // comparison ignores case.
        if (!IsOpenAi && (model.Equals("quavario-summary", StringComparison.OrdinalIgnoreCase) || model.Contains("qwen3.5", StringComparison.OrdinalIgnoreCase))) {
            ((Dictionary<string, object?>)body)["reasoning_effort"] = "none";
            ((Dictionary<string, object?>)body)["max_tokens"] = 4000;
        }
        HttpResponseMessage sent;
        // An OperationCanceledException while the caller's token is not cancelled comes from the
        // 8-minute HttpClient timeout, so it becomes a TimeoutException. A genuine cancellation
        // propagates unchanged. Network failures are replaced by a provider-specific message, and
        // the original exception is not kept as the inner exception.
        try {
            sent = await client.PostAsJsonAsync(IsOpenAi ? "responses" : "chat/completions", body, token);
        } catch (OperationCanceledException) when (!token.IsCancellationRequested) {
            throw new TimeoutException("Die KI hat nicht rechtzeitig geantwortet. Der bisherige Befund bleibt erhalten.");
        } catch (HttpRequestException) {
            throw new HttpRequestException(IsOpenAi ? "OpenAI ist nicht erreichbar. Internetverbindung prüfen." : "LM Studio ist nicht erreichbar. Serveradresse, Netzwerkfreigabe und Firewall am Server prüfen.");
        }
        using HttpResponseMessage response = sent;
        // Counted for every response received, including error statuses, but not when sending
        // itself failed.
        Requests++;
        if (!response.IsSuccessStatusCode) {
            // If reading the error body throws HttpRequestException, the category stays "unknown".
            // The diagnostic record stores the serialized body's character count, not its content.
            // When saving fails, Save returns "" and the path line is left out of the message.
            if (!IsOpenAi) {
                string category = "unknown";
                try { category = AiFailure.Classify(await response.Content.ReadAsStringAsync(token)); } catch (HttpRequestException) { }
                string diagnosticPath = AiFailure.Save((int)response.StatusCode, category, model, Requests, JsonSerializer.Serialize(body).Length, diagnosticDirectory);
                throw new HttpRequestException($"Lokale KI · HTTP {(int)response.StatusCode}: {AiFailure.Hint(category, (int)response.StatusCode)}\nTranskript und bisheriger Befund bleiben erhalten. Über ‚Auswertung erstellen‘ erneut versuchen." + (diagnosticPath.Length > 0 ? $"\nTechnische Diagnose: {diagnosticPath}" : ""));
            }
            // Maps the OpenAI status to a hint. Every status not listed, 5xx included, gets the
            // generic "service unavailable" text.
            string reason = response.StatusCode switch {
                HttpStatusCode.Unauthorized => "API-Key ungültig oder abgelaufen. Konfiguration prüfen.",
                HttpStatusCode.Forbidden => "Zugriff nicht freigegeben. Projektberechtigungen und gegebenenfalls Europa-Freigabe prüfen.",
                HttpStatusCode.NotFound => "Modell nicht verfügbar. Modellname und Zugriffsrechte prüfen.",
                (HttpStatusCode)429 => "Nutzungslimit oder Guthabenlimit erreicht. Abrechnung prüfen oder später erneut versuchen.",
                HttpStatusCode.BadRequest => "Anfrage nicht unterstützt. Modell muss strukturierte Textausgaben unterstützen; auch Kontextlänge prüfen.",
                _ => "Dienst derzeit nicht verfügbar. Bitte später erneut versuchen."
            };
            throw new HttpRequestException($"{(IsOpenAi ? "OpenAI" : "Lokale KI")} · HTTP {(int)response.StatusCode}: {reason}");
        }
        string responseText = await response.Content.ReadAsStringAsync(token);
        using JsonDocument document = ParseServerResponse(responseText);
        JsonElement root = document.RootElement;
        // Usage is added only when it is an object. A missing or non-integer count adds 0 through
        // Count.
        if (root.TryGetProperty("usage", out JsonElement usage) && usage.ValueKind == JsonValueKind.Object) {
            InputTokens += Count(usage, IsOpenAi ? "input_tokens" : "prompt_tokens");
            OutputTokens += Count(usage, IsOpenAi ? "output_tokens" : "completion_tokens");
        }
        // Only the first choice is read, and its finish_reason must be exactly "stop". A reply cut
        // off by the token cap therefore ends in Incomplete rather than returning truncated JSON.
        // A null content also ends in Incomplete.
        if (!IsOpenAi) {
            JsonElement choice = root.GetProperty("choices")[0];
            if (choice.GetProperty("finish_reason").GetString() != "stop") throw Incomplete();
            return choice.GetProperty("message").GetProperty("content").GetString() ?? throw Incomplete();
        }
        // Any status other than "completed", or no status at all, means the answer is unusable.
        if (!root.TryGetProperty("status", out JsonElement status) || status.GetString() != "completed") throw Incomplete();
        List<string> chunks = new();
        // Joins the output_text parts of message items in order and skips every other output type.
        // A single refusal part aborts the whole call, even if text parts were also present.
        foreach (JsonElement output in root.GetProperty("output").EnumerateArray()) {
            if (output.GetProperty("type").GetString() != "message") continue;
            foreach (JsonElement content in output.GetProperty("content").EnumerateArray()) {
                string? type = content.GetProperty("type").GetString();
                if (type == "refusal") throw new InvalidDataException("OpenAI hat die Auswertung abgelehnt. Der bisherige Befund bleibt erhalten.");
                if (type == "output_text") chunks.Add(content.GetProperty("text").GetString() ?? "");
            }
        }
        string combined = string.Concat(chunks);
        // An answer made only of whitespace also counts as incomplete.
        return string.IsNullOrWhiteSpace(combined) ? throw Incomplete() : combined;
    }

    private static long Count(JsonElement usage, string key) => usage.TryGetProperty(key, out JsonElement count) && count.TryGetInt64(out long value) ? value : 0;
    /// <summary>
    /// A body that is not JSON becomes an InvalidDataException whose advice depends on the
    /// provider. Any other exception passes through.
    /// </summary>
    private JsonDocument ParseServerResponse(string content) {
        try {
            return JsonDocument.Parse(content);
        } catch (JsonException) {
            throw new InvalidDataException((IsOpenAi ? "OpenAI" : "LM Studio") + " hat eine ungültige Serverantwort statt des erwarteten JSON geliefert. "
                + (IsOpenAi ? "Verbindung und Dienstverfügbarkeit prüfen." : "Serveradresse und gestarteten API-Server in LM Studio prüfen.") + " Transkript und bisheriger Befund bleiben erhalten.");
        }
    }
    private static InvalidDataException Incomplete() => new("Die KI-Antwort ist unvollständig. Der bisherige Befund bleibt erhalten.");
    /// <summary>
    /// The realtime client exists only if a realtime completion was made, hence the null check.
    /// </summary>
    public void Dispose() {
        realtimeClient?.Dispose();
        client.Dispose();
    }
}
