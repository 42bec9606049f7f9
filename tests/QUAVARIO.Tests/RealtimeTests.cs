using QUAVARIO.Stubs;

namespace QUAVARIO.Tests;

public class RealtimeTests
{
    const string Key = "sk-test-realtime";
    const string Transcript = "Arzt: Guten Tag, was führt Sie zu mir?\nPatient: Ich habe seit drei Tagen Halsschmerzen und Husten.\n" +
        "Arzt: Haben Sie Fieber?\nPatient: Nein.\nArzt: Ich schaue mir den Rachen an. Der Rachen ist gerötet.\n" +
        "Arzt: Das ist ein viraler Infekt.\nArzt: Ich empfehle Lutschtabletten und viel Tee.";

    /// <summary>
    /// Medication hints are turned off.
    /// </summary>
    static AiSettings Settings(string key = Key) => new() { ApiKey = key, MedicationHints = false };

    /// <summary>
    /// Thread-safe collector for progress reports; Last gives "" when nothing was reported, so
    /// Contains can be called on it safely.
    /// </summary>
    sealed class Reports : IProgress<string>
    {
        readonly List<string> items = [];
        public void Report(string value) { lock (items) items.Add(value); }
        public string Last { get { lock (items) return items.LastOrDefault() ?? ""; } }
    }

    /// <summary>44.1 kHz 16-bit mono as the microphone delivers it, in 100 ms buffers: a 440 Hz tone or silence.</summary>
    static void Feed(ILiveTranscriber live, double seconds, bool tone)
    {
        // Two bytes per sample: 0.5 s is 22,050 samples, or 44,100 bytes.
        var bytes = new byte[(int)(seconds * 44100) * 2];
        for (int i = 0; tone && i < bytes.Length / 2; i++)
            BitConverter.GetBytes((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 44100))).CopyTo(bytes, 2 * i);
        // 8,820 bytes is 4,410 samples, or 100 ms. The last chunk may be shorter, so Math.Min
        // passes its real length.
        for (int offset = 0; offset < bytes.Length; offset += 8820)
            live.AddAudio(bytes.Skip(offset).Take(8820).ToArray(), Math.Min(8820, bytes.Length - offset));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task SummaryReportOverRealtimeAndResponses(bool realtime)
    {
        var standIn = new OpenAiStandIn(Key);
        using var connection = realtime
            ? new AiConnection(Settings(), realtime: true, realtimeConnector: standIn.ConnectAsync)
            : new AiConnection(Settings(), standIn);
        var report = await new LocalReportGenerator().GenerateAsync(Transcript, realtime ? "gpt-realtime" : "gpt-4.1",
            CancellationToken.None, ReportTemplates.SummaryId, connection);
        Assert.Contains("seit drei Tagen Halsschmerzen", report.Kontaktgrund);
        Assert.Contains("Nein.", report.AktuellerZustand);
        Assert.Contains("Der Rachen ist gerötet.", report.Befund);
        Assert.Contains("viraler Infekt", report.Beurteilung);
        Assert.Contains("Lutschtabletten", report.Therapie);
        // Kontaktgrund cites the opening question and the complaint, statements 1 and 2.
        Assert.Equal([1, 2], report.EvidenceIds["Kontaktgrund"]);
        // Draft and review: two requests, tokens counted from what was sent and received.
        Assert.Equal(2, connection.Requests);
        Assert.True(connection.InputTokens > connection.OutputTokens && connection.OutputTokens > 20, $"{connection.InputTokens}/{connection.OutputTokens}");
    }

    [Fact]
    public async Task ConnectionTestAndRefusalMessages()
    {
        var standIn = new OpenAiStandIn(Key);
        var result = await OpenAiConnectionTest.RunAsync(Settings(), CancellationToken.None, standIn.ConnectAsync);
        Assert.True(result.Success, result.Message);
        Assert.Contains("GPT-Realtime-Sitzung erfolgreich", result.Message);

        result = await OpenAiConnectionTest.RunAsync(Settings("sk-other"), CancellationToken.None, standIn.ConnectAsync);
        // The wrong key is reported together with the default EU host.
        Assert.Equal((false, "Spracherkennung · eu.api.openai.com: API-Key ungültig. Den Key für dieses API-Projekt neu eingeben."), (result.Success, result.Message));

        var elsewhere = Settings();
        elsewhere.Europe = false;
        result = await OpenAiConnectionTest.RunAsync(elsewhere, CancellationToken.None, standIn.ConnectAsync);
        Assert.False(result.Success);
        Assert.StartsWith("Spracherkennung · api.openai.com: Der Endpunkt api.openai.com passt nicht zum Projekt", result.Message);
    }

    [Fact]
    public async Task LiveTextWhileAudioFlowsThenCompleted()
    {
        var text = new Reports();
        var status = new Reports();
        await using var live = new RealtimeLiveTranscriber(Settings(), text, status, new OpenAiStandIn(Key).ConnectAsync);
        Feed(live, 0.5, true);
        Feed(live, 1, false);
        // Polls every 50 ms for up to 10 seconds until the first turn's line appears.
        for (int i = 0; i < 200 && !text.Last.Contains("Laut("); i++) await Task.Delay(50);
        // The stand-in measures the 24 kHz audio it receives, so the tone keeps its length.
        Assert.InRange(int.Parse(System.Text.RegularExpressions.Regex.Match(text.Last, @"^Laut\((\d+) ms\)").Groups[1].Value), 440, 560);
        Assert.Equal("GPT-Realtime · Live-Audio wird online übertragen …", status.Last);
        Feed(live, 0.3, true);
        Feed(live, 0.2, false);
        // Audio that has been sent does not count as success until CompleteAsync commits it.
        Assert.False(live.CompletedSuccessfully);
        await live.CompleteAsync();
        Assert.True(live.CompletedSuccessfully, status.Last);
        // One line per turn; the second turn is committed by CompleteAsync.
        Assert.Matches(@"^Laut\(\d+ ms\)\r?\nLaut\(\d+ ms\)\r?\n$", text.Last);
    }

    [Fact]
    public async Task NoConnectionWithoutAudioAndRefusedSession()
    {
        var standIn = new OpenAiStandIn(Key);
        var status = new Reports();
        int connections = 0;
        // Counts connection attempts, to show that nothing connects without audio.
        var idle = new RealtimeLiveTranscriber(Settings(), new Reports(), status, (uri, key, token) => { connections++; return standIn.ConnectAsync(uri, key, token); });
        await idle.CompleteAsync();
        // Completing with no audio opens no connection and is not a success.
        Assert.Equal((0, false), (connections, idle.CompletedSuccessfully));
        await idle.DisposeAsync();
        // A second DisposeAsync must not throw.
        await idle.DisposeAsync();

        await using var refused = new RealtimeLiveTranscriber(Settings("sk-other"), new Reports(), status, standIn.ConnectAsync);
        Feed(refused, 0.5, true);
        await refused.CompleteAsync();
        Assert.False(refused.CompletedSuccessfully);
        Assert.StartsWith("GPT-Realtime-Live-Erkennung unterbrochen.", status.Last);
    }
}
