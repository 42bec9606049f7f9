/*
 * Tests LocalReportGenerator against a scripted local model. AiTestHandler answers each chat
 * request by reading the numbered statements the generator sent, then returning section
 * assignments as statement ids. The generator must turn those ids back into the original statement
 * text. After an invalid answer it may make one correction request, and after a second invalid
 * answer it fails. Empty or overlong transcripts must be refused before any request is sent.
 */
using System.Text.Json;

namespace QUAVARIO.Tests;

public class LocalReportGeneratorTests
{
    /// <summary>
    /// Four statements, so valid ids run from 1 to 4 and the invalid answer cites 5.
    /// </summary>
    const string Transcript = "Patient: Seit drei Tagen habe ich Halsschmerzen.\nArzt: Der Rachen ist gerötet.\nArzt: Das ist eine Virusinfektion.\nArzt: Trinken Sie viel Tee.";

    /// <summary>
    /// A local model that assigns the statements it receives by their words; an invalid answer
    /// cites one statement past the last id.
    /// </summary>
    static AiTestHandler Model(params bool[] valid) => new((_, body) =>
    {
        using var request = JsonDocument.Parse(body);
        // The statements arrive in the second message, as a JSON array between the first and the
        // last newline of its content.
        var user = request.RootElement.GetProperty("messages")[1].GetProperty("content").GetString()!;
        var start = user.IndexOf('\n') + 1;
        var passages = JsonSerializer.Deserialize<ReportPassage[]>(user.Substring(start, user.LastIndexOf('\n') - start))!;
        // Single fails the model if a keyword occurs in none of the statements, or in more than
        // one.
        int Id(string word) => passages.Single(p => p.Text.Contains(word)).Id;
        var symptom = Id("Halsschmerzen");
        // The first request holds system and user messages, so 2 / 2 − 1 = 0. A retry adds the
        // previous answer and a correction, so 4 / 2 − 1 = 1. valid[attempt] decides whether that
        // attempt answers correctly.
        var attempt = request.RootElement.GetProperty("messages").GetArrayLength() / 2 - 1;
        return LmStudioListener.Chat(JsonSerializer.Serialize(new
        {
            Anamnese = new[] { new { id = symptom, symptom = "Halsschmerzen", durationId = symptom, duration = "Seit drei Tagen", evidenceIds = new[] { symptom } } },
            Befund = new[] { Id("gerötet") },
            Beurteilung = new[] { Id("Virus") },
            Vorgehen = new[] { valid[attempt] ? Id("Tee") : passages.Length + 1 },
            Unklarheiten = Array.Empty<int>()
        }));
    });

    static async Task<ReportSections> Generate(AiTestHandler model, string transcript = Transcript, string template = ReportTemplates.FreeId)
    {
        // The scripted handler is passed as the connection's transport, so no real model runs.
        using var connection = new AiConnection(null, model, true);
        return await new LocalReportGenerator().GenerateAsync(transcript, "llama-3.1-8b", CancellationToken.None, template, connection);
    }

    static JsonElement Messages(AiTestHandler model, int request) => JsonDocument.Parse(model.Bodies[request]).RootElement.GetProperty("messages");

    [Theory]
    [InlineData(ReportTemplates.FreeId)]
    [InlineData(ReportTemplates.GeneralPracticeId)]
    public async Task AssignmentIsAcceptedForTemplate(string template)
    {
        var model = Model(true);
        var report = await Generate(model, template: template);
        // The system message must start with the chosen template's model instructions.
        Assert.StartsWith(ReportTemplates.All.Single(t => t.Id == template).ModelInstructions, Messages(model, 0)[0].GetProperty("content").GetString());
        // Anamnese joins the short symptom and its duration with " – ".
        Assert.Equal("Halsschmerzen – Seit drei Tagen", report.Anamnese);
        Assert.Equal("Arzt: Der Rachen ist gerötet.", report.Befund);
        Assert.Equal("Arzt: Das ist eine Virusinfektion.", report.Beurteilung);
        Assert.Equal("Arzt: Trinken Sie viel Tee.", report.Vorgehen);
        // The shortened symptom differs from its statement, so the statement stays up for review.
        Assert.Equal("Patient: Seit drei Tagen habe ich Halsschmerzen.", report.Unklarheiten);
    }

    [Fact]
    public async Task OneCorrectionRoundThenGermanFailure()
    {
        var corrected = Model(false, true);
        Assert.Equal("Arzt: Trinken Sie viel Tee.", (await Generate(corrected)).Vorgehen);
        var retry = Messages(corrected, 1);
        // The retry carries four messages: system, statements, the previous answer and the
        // correction.
        Assert.Equal(4, retry.GetArrayLength());
        Assert.Equal("assistant", retry[2].GetProperty("role").GetString());
        Assert.Contains("\"Vorgehen\":[5]", retry[2].GetProperty("content").GetString());
        // The correction quotes the invalid answer back and names the valid range, 1 to 4.
        Assert.Contains("zwischen 1 und 4", retry[3].GetProperty("content").GetString());

        var failing = Model(false, false);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Generate(failing));
        Assert.StartsWith("Das Modell konnte die Originalaussagen nicht gültig zuordnen.", error.Message);
        // Two invalid answers end in a German error after exactly two requests, with no third
        // attempt.
        Assert.Equal(2, failing.Bodies.Count);
    }

    [Fact]
    public async Task EmptyAndOverlongTranscriptsAreRefusedBeforeAnyRequest()
    {
        var model = Model();
        Assert.Contains("Transkript", (await Assert.ThrowsAsync<InvalidOperationException>(() => Generate(model, " \n "))).Message);
        Assert.Contains("40.000", (await Assert.ThrowsAsync<InvalidOperationException>(() => Generate(model, new string('a', 40_001)))).Message);
        // No recorded body proves both checks run before the model is contacted.
        Assert.Empty(model.Bodies);
    }
}
