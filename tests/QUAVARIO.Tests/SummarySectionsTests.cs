/*
 * Checks the step from model JSON to report sections: ModelJson.Parse extracts the JSON,
 * SummarySections.Read maps its keys onto ReportTemplates.SummaryKeys, and the validation and
 * quality checks produce the German messages sent back when an answer is refused. Answer and
 * Transcript come from ConversationSummaryTests.
 */
using System.Text.Json;
using static QUAVARIO.Tests.ConversationSummaryTests;

namespace QUAVARIO.Tests;

/// <summary>Reading the model's JSON into sections, and the texts sent back with a correction request.</summary>
public class SummarySectionsTests
{
    /// <summary>
    /// Parses the text first, so these tests reach only Read's key handling, not ModelJson's
    /// cleanup.
    /// </summary>
    static Dictionary<string, JsonElement> Read(string json) => SummarySections.Read(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void ReadUnwrapsAndMatchesKeysLoosely()
    {
        // The answer is nested under a summary property and one key is spelt with umlaut and
        // space; Read still yields exactly the summary keys under their canonical names.
        var wrapped = JsonSerializer.Serialize(new { summary = Answer().Replace("\"FruehereKrankheiten\"", "\"Frühere Krankheiten\"") });
        var sections = Read(wrapped);
        Assert.Equal(ReportTemplates.SummaryKeys.OrderBy(k => k), sections.Keys.OrderBy(k => k));
        Assert.Equal([4], sections["FruehereKrankheiten"].GetProperty("evidenceIds").EnumerateArray().Select(e => e.GetInt32()));
    }

    [Fact]
    public void ReadReportsMissingUnknownAndDuplicateKeys()
    {
        // Renaming one key gives a single message naming both the missing and the unexpected key.
        var error = Assert.Throws<InvalidDataException>(() => Read(Answer().Replace("\"Tabak\"", "\"Rauchen\"")));
        Assert.Contains("Fehlend: Tabak. Unerwartet: Rauchen.", error.Message);
        // fruehere_krankheiten is inserted before Kontaktgrund; loose matching maps it to the same
        // key as FruehereKrankheiten, so Read reports a duplicate instead of taking either.
        error = Assert.Throws<InvalidDataException>(() => Read(Answer().Replace("{\"Kontaktgrund\"", "{\"fruehere_krankheiten\":{},\"Kontaktgrund\"")));
        Assert.Equal("Doppelter Abschnitt: FruehereKrankheiten", error.Message);
    }

    [Fact]
    public void CurrentUrinaryFindingMovesIntoFindings()
    {
        var report = new ReportSections { IsConversationSummary = true, FruehereKrankheiten = "Keine Dysurie.", Befund = "Lunge frei." };
        report.EvidenceIds["FruehereKrankheiten"] = [4];
        report.EvidenceIds["Befund"] = [5];
        // The statement moves with its evidence: its text is appended on a new line with a
        // Patientenangabe prefix, the ids in Befund become [4, 5], and the source section and its
        // ids are emptied.
        SummarySections.MoveCurrentUrinaryFindings(report);
        Assert.Equal("Lunge frei.\nPatientenangabe: Keine Dysurie.", report.Befund);
        Assert.Equal([4, 5], report.EvidenceIds["Befund"]);
        Assert.Empty(report.FruehereKrankheiten);
        Assert.Empty(report.EvidenceIds["FruehereKrankheiten"]);
    }

    [Fact]
    public void ModelJsonStripsLabelAndFenceButRefusesTrailingText()
    {
        // A leading label and a code fence are stripped; any text after the JSON, inside or
        // outside a fence, throws a JsonException or a subtype.
        using (var document = ModelJson.Parse("Ergebnis: ```json\n{\"a\": 1}\n```"))
            Assert.Equal(1, document.RootElement.GetProperty("a").GetInt32());
        Assert.ThrowsAny<JsonException>(() => ModelJson.Parse("```json\n{\"a\": 1}\n```\nFertig."));
        Assert.ThrowsAny<JsonException>(() => ModelJson.Parse("{\"a\": 1} Hinweis: gekürzt"));
    }

    [Fact]
    public void ValidationContextQuotesTheCitedPassagesWithTheirQuestion()
    {
        // With a parsable answer citing passage 2, only that passage and the question before it
        // are quoted, so unrelated passages such as the Ramipril one stay out.
        var cited = ValidationContext.Describe(Transcript, Answer(("Kontaktgrund", "Seit 4 Tagen.", [2])), "Zahl 4 in Kontaktgrund fehlt.");
        Assert.Contains("Zugeordnete Stelle im Live-Text:\r\n„Arzt: Was führt Sie zu mir?\r\nPatient: Seit drei Tagen", cited);
        Assert.DoesNotContain("Ramipril", cited);
        // An unparsable answer falls back to the whole transcript with a note that no single
        // passage fits.
        var whole = ValidationContext.Describe(Transcript, "kein JSON", "Zahl 4 in Kontaktgrund fehlt.");
        Assert.Contains("Keine einzelne Stelle zuordenbar", whole);
        Assert.Contains("Ramipril", whole);
    }

    [Fact]
    public void QualityChecksRejectUnsupportedDiagnosisAndUncitedSupport()
    {
        var transcript = Transcript + "\nPatient: Meine Tochter hilft mir zu Hause.";
        // One Parse call collects both faults: a diagnosis word not found in the cited passage 7,
        // and the appended passage 9 cited by no section.
        var error = Assert.Throws<InvalidDataException>(() => ConversationSummaryGenerator.Parse(transcript, Answer(("Beurteilung", "Hypertonie.", [7]))));
        Assert.Contains("Beurteilung: Die Bezeichnung 'Hypertonie' ist durch die angegebenen Quellen nicht ausdrücklich belegt", error.Message);
        Assert.Contains("Relevante Originalangabe [9] noch nicht belegt", error.Message);
    }
}
