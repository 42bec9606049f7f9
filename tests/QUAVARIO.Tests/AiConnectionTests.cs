/*
 * Exercises AiConnection and LocalReportGenerator against two in-process servers: AiTestHandler
 * answers through a function and records each request with its body, and LmStudioListener serves
 * real HTTP on a free loopback port. The OpenAI tests check the endpoint, the bearer header, the
 * json_schema body with store false, how output_text parts are joined and usage summed, and that a
 * refusal or an incomplete status is rejected. The LM Studio tests check the chat completions
 * body, rejection of a truncated answer, how an HTTP 400 is classified, and a diagnostic file that
 * leaves out the request text. The last test checks that the model list drops an embedding model.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace QUAVARIO.Tests;

/// <summary>Answers every request inside the test process and keeps the request bodies.</summary>
internal sealed class AiTestHandler(Func<HttpRequestMessage, string, string> answer) : HttpMessageHandler
{
    /// <summary>
    /// Bodies and Requests are filled together, so index i of each belongs to the same request.
    /// </summary>
    public List<string> Bodies { get; } = [];
    public List<HttpRequestMessage> Requests { get; } = [];
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // The body is read before answer runs so the answer function can depend on it; a request
        // without content gives "".
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync();
        Bodies.Add(body); Requests.Add(request);
        return new(HttpStatusCode.OK) { Content = new StringContent(answer(request, body), Encoding.UTF8, "application/json") };
    }
}

/// <summary>A stand-in LM Studio server on 127.0.0.1 with a free port; answer gets path and body.</summary>
internal sealed class LmStudioListener : IDisposable
{
    readonly HttpListener listener = new();
    public string Url { get; }
    public List<string> Paths { get; } = [];
    public LmStudioListener(Func<string, string, (int Status, string Body)> answer)
    {
        // Binding port 0 lets the system pick a free port, and the probe is stopped again so that
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        Url = $"http://127.0.0.1:{port}/v1";
        // Url carries the /v1 base, but the prefix is the root, so every path reaches answer,
        // including /v1/models.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose has closed the listener, and this ends the
                // loop.
                try { context = await listener.GetContextAsync(); } catch { return; }
                var path = context.Request.Url!.AbsolutePath;
                var (status, reply) = answer(path, new StreamReader(context.Request.InputStream).ReadToEnd());
                // The loop runs on a pool thread, so Paths is locked while it is written.
                lock (Paths) Paths.Add(path);
                var bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status; context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length); context.Response.Close();
            }
        });
    }
    public AiSettings Settings => new() { LocalServerUrl = Url };
    /// <summary>
    /// A minimal chat completion; prompt_tokens 50 and completion_tokens 7 are the counts asserted
    /// after the first LM Studio call.
    /// </summary>
    public static string Chat(string content, string finish = "stop") => JsonSerializer.Serialize(new
    {
        choices = new[] { new { finish_reason = finish, message = new { content } } },
        usage = new { prompt_tokens = 50, completion_tokens = 7 }
    });
    public void Dispose() => listener.Close();
}

public class AiConnectionTests
{
    static readonly object Schema = new { type = "object" };
    static List<object> Messages(string text) => [new { role = "user", content = text }];

    /// <summary>
    /// The reasoning item comes before the message, so the parser has to pick out the message item;
    /// every response reports 120 input and 30 output tokens.
    /// </summary>
    static string Response(string status, params object[] content) => JsonSerializer.Serialize(new
    {
        status,
        usage = new { input_tokens = 120, output_tokens = 30 },
        output = new object[] { new { type = "reasoning" }, new { type = "message", content } }
    });

    static async Task<string> OpenAi(AiTestHandler handler, int calls = 1)
    {
        using var connection = new AiConnection(new AiSettings { ApiKey = "sk-test" }, handler);
        var text = "";
        for (var i = 0; i < calls; i++) text = await connection.CompleteAsync("gpt-4.1", Messages("Hallo"), Schema, "probe", CancellationToken.None);
        // With calls = 2 this expects (2, 240, 60): the counters add up across calls on one
        // connection.
        Assert.Equal((calls, 120L * calls, 30L * calls), (connection.Requests, connection.InputTokens, connection.OutputTokens));
        return text;
    }

    [Fact]
    public async Task ResponsesApiJoinsOutputTextAndCountsUsage()
    {
        // The JSON is split over two output_text parts, and only joining them in order gives
        // {"a":1}.
        var handler = new AiTestHandler((_, _) => Response("completed", new { type = "output_text", text = "{\"a\":" }, new { type = "output_text", text = "1}" }));
        Assert.Equal("{\"a\":1}", await OpenAi(handler, 2));
        // Settings with nothing but an ApiKey lead to the eu.api.openai.com host.
        Assert.Equal("https://eu.api.openai.com/v1/responses", handler.Requests[0].RequestUri!.ToString());
        Assert.Equal("Bearer sk-test", handler.Requests[0].Headers.Authorization!.ToString());
        using var body = JsonDocument.Parse(handler.Bodies[0]);
        Assert.Equal("json_schema", body.RootElement.GetProperty("text").GetProperty("format").GetProperty("type").GetString());
        Assert.False(body.RootElement.GetProperty("store").GetBoolean());
    }

    [Fact]
    public async Task ResponsesApiRefusalAndIncompleteStatusAreRejected()
    {
        var refusal = await Assert.ThrowsAsync<InvalidDataException>(() => OpenAi(new((_, _) => Response("completed", new { type = "refusal", refusal = "Nein." }))));
        Assert.Contains("abgelehnt", refusal.Message);
        // The status incomplete is rejected even though output_text is present.
        var incomplete = await Assert.ThrowsAsync<InvalidDataException>(() => OpenAi(new((_, _) => Response("incomplete", new { type = "output_text", text = "{\"a\":" }))));
        Assert.Contains("unvollständig", incomplete.Message);
    }

    [Fact]
    public async Task LmStudioChatCompletionAndTruncatedAnswer()
    {
        var bodies = new List<string>();
        // bodies.Count numbers the requests: the first is answered with finish_reason stop, every
        // later one with length.
        using var server = new LmStudioListener((_, body) => { bodies.Add(body); return (200, LmStudioListener.Chat("{\"ok\":true}", bodies.Count == 1 ? "stop" : "length")); });
        using var connection = new AiConnection(server.Settings, local: true);
        Assert.Equal("{\"ok\":true}", await connection.CompleteAsync("quavario-summary", Messages("Hallo"), Schema, "probe", CancellationToken.None));
        Assert.Equal((1, 50L, 7L), (connection.Requests, connection.InputTokens, connection.OutputTokens));
        Assert.Equal("/v1/chat/completions", server.Paths[0]);
        using (var body = JsonDocument.Parse(bodies[0]))
        {
            Assert.Equal("json_schema", body.RootElement.GetProperty("response_format").GetProperty("type").GetString());
            // The local request carries max_tokens 4000 and reasoning_effort none.
            Assert.Equal(4000, body.RootElement.GetProperty("max_tokens").GetInt32());
            Assert.Equal("none", body.RootElement.GetProperty("reasoning_effort").GetString());
        }
        // This second call gets finish_reason length, which counts as an incomplete answer.
        var truncated = await Assert.ThrowsAsync<InvalidDataException>(() => connection.CompleteAsync("llama-3.1-8b", Messages("Hallo"), Schema, "probe", CancellationToken.None));
        Assert.Contains("unvollständig", truncated.Message);
    }

    [Fact]
    public async Task LmStudioErrorIsClassifiedAndDiagnosedWithoutRequestText()
    {
        // Each run uses its own temporary directory, which the finally block deletes.
        var directory = Path.Combine(Path.GetTempPath(), "quavario-ai-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var server = new LmStudioListener((_, _) => (400, "{\"error\":{\"message\":\"The number of tokens to keep is greater than the context length\"}}"));
            using var connection = new AiConnection(server.Settings, local: true, diagnosticDirectory: directory);
            var error = await Assert.ThrowsAsync<HttpRequestException>(() => connection.CompleteAsync("llama-3.1-8b", Messages("Patientin klagt über Schwindel"), Schema, "probe", CancellationToken.None));
            var file = Path.Combine(directory, "letzter-ki-fehler.json");
            // The message starts with the source, the status and the hint for context_limit at
            // 400, and ends with the path of the diagnostic file.
            Assert.StartsWith("Lokale KI · HTTP 400: " + AiFailure.Hint("context_limit", 400), error.Message);
            Assert.EndsWith("Technische Diagnose: " + file, error.Message);
            var diagnosis = File.ReadAllText(file);
            // The diagnostic file may record only the size of the request (requestCharacters),
            // never its words.
            Assert.DoesNotContain("Schwindel", diagnosis);
            using var json = JsonDocument.Parse(diagnosis);
            Assert.Equal("context_limit", json.RootElement.GetProperty("category").GetString());
            Assert.Equal(400, json.RootElement.GetProperty("status").GetInt32());
            Assert.True(json.RootElement.GetProperty("requestCharacters").GetInt32() > 0);
        }
        finally { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
    }

    [Fact]
    public async Task LocalModelListLeavesOutEmbeddingModels()
    {
        // Only /v1/models is answered; any other path gets 404.
        using var server = new LmStudioListener((path, _) => path == "/v1/models"
            ? (200, "{\"data\":[{\"id\":\"qwen3.5-9b\"},{\"id\":\"text-embedding-nomic-embed-text-v1.5\"},{\"id\":\"quavario-summary\"}]}")
            : (404, "{}"));
        // The embedding model is dropped and the other ids keep their order.
        Assert.Equal(["qwen3.5-9b", "quavario-summary"], await new LocalReportGenerator().GetModelsAsync(CancellationToken.None, server.Settings));
    }
}
