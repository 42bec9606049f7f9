/*
 * Exercises the evidence-bound report path: ReportEvidence.Split numbers transcript sentences as
 * passages, ReportEvidence.Assemble and GroundedSummary turn routed passage ids into section text,
 * and ReportSections with ReportOverview render the result. Each test splits first and then refers
 * to passages by their 1-based ids, so passages[i] is id i+1. Transcript and its eight passages
 * come from ConversationSummaryTests.
 */
using static QUAVARIO.Tests.ConversationSummaryTests;

namespace QUAVARIO.Tests;

/// <summary>Transcript passages, the source-bound reports built from them, and the report's own text.</summary>
public class ReportEvidenceTests
{
    static readonly string NewLine = Environment.NewLine;

    [Fact]
    public void SplitNumbersSentencesAndKeepsSpeakers()
    {
        // A speaker carries from a line to its later sentences, so ids 1 and 2 are both Arzt. A
        // timestamp prefix still yields the speaker, and a lowercase continuation after a period
        // stays in the same passage. Lines without a speaker, including the heading, get
        // Unbekannt.
        var passages = ReportEvidence.Split("Arzt: Seit wann? Seit gestern.\n[00:01] Patient: Ich habe Husten. etwa so.\n## Notiz\nOhne Sprecher.");
        Assert.Equal([(1, "Arzt"), (2, "Arzt"), (3, "Patient"), (4, "Unbekannt"), (5, "Unbekannt")], passages.Select(p => (p.Id, p.SpeakerContext)));
        Assert.Equal("[00:01] Patient: Ich habe Husten. etwa so.", passages[2].Text);
    }

    [Fact]
    public void AssembleQuotesTheRoutedPassages()
    {
        var passages = ReportEvidence.Split(Transcript);
        // The Anamnese entry cites passage 2 for both symptom and duration; the expected text
        // capitalises each part and joins them with a dash.
        var report = ReportEvidence.Assemble(passages, """
            {"Anamnese":[{"id":2,"symptom":"kopfschmerzen","evidenceIds":[2],"duration":"seit drei tagen","durationId":2}],
             "Befund":[7],"Beurteilung":[],"Vorgehen":[8],"Unklarheiten":[]}
            """);
        Assert.Equal("Kopfschmerzen – Seit drei Tagen", report.Anamnese);
        Assert.Equal(passages[6].Text, report.Befund);
        Assert.Equal(passages[7].Text, report.Vorgehen);
        // Unrouted passages and the reworded symptom go to the open questions.
        Assert.Equal(passages.Take(6).Select(p => p.Text), report.Unklarheiten.Split([NewLine], StringSplitOptions.None));
        // An id beyond the passage count makes Assemble throw instead of skipping it.
        Assert.Throws<InvalidDataException>(() => ReportEvidence.Assemble(passages, """{"Anamnese":[],"Befund":[99],"Beurteilung":[],"Vorgehen":[],"Unklarheiten":[]}"""));
    }

    /// <summary>
    /// Builds a route object with every summary key, only Kontaktgrund pointing at passage 2; extra
    /// is spliced in before the closing brace, which is how the first check below adds an unknown
    /// Notiz key.
    /// </summary>
    static string Routes(string extra = "") => "{" + string.Join(",", ReportTemplates.SummaryKeys.Select(k => $"\"{k}\":" + (k == "Kontaktgrund" ? "[2]" : "[]"))) + extra + "}";

    [Fact]
    public void GroundedSummaryReadsRoutesAndCompletesThem()
    {
        var passages = ReportEvidence.Split(Transcript);
        // ReadRoutes rejects both a key outside SummaryKeys and an id, 9, past the eight passages.
        Assert.Throws<InvalidDataException>(() => GroundedSummary.ReadRoutes(Routes(",\"Notiz\":[]"), passages));
        Assert.Throws<InvalidDataException>(() => GroundedSummary.ReadRoutes(Routes().Replace("[2]", "[9]"), passages));

        // Only passage 2 is routed; the assertions show Assemble adding the question before it and
        // placing every unrouted passage in some section.
        var report = GroundedSummary.Assemble(Transcript, GroundedSummary.ReadRoutes(Routes(), passages));
        Assert.Equal([1, 2], report.EvidenceIds["Kontaktgrund"]); // the question travels with its answer
        Assert.Equal([3, 4], report.EvidenceIds["FruehereKrankheiten"]);
        Assert.Equal([5, 6], report.EvidenceIds["Medikamente"]);
        Assert.Equal([7, 8], report.EvidenceIds["AktuellerZustand"]); // nothing is lost
        Assert.Equal("Arzt: Was führt Sie zu mir?" + NewLine + NewLine + "Patient: Seit drei Tagen Kopfschmerzen und seit einer halben Stunde Schwindel.", report.Kontaktgrund);

        // With no routes at all, the patient's current drug lands in Medikamente and the doctor's
        // prescription in Therapie.
        var prescribed = GroundedSummary.Assemble("Patient: Ich nehme Ramipril Tabletten.\nArzt: Ich verordne Ihnen Ibuprofen 400 mg.", GroundedSummary.EmptyRoutes());
        Assert.Equal([1], prescribed.EvidenceIds["Medikamente"]);
        Assert.Equal([2], prescribed.EvidenceIds["Therapie"]);
    }

    [Fact]
    public void SectionsTextAndBloodPressureInFindings()
    {
        // HasContent is false for a fresh report and, per the last assertion, an Unklarheiten text
        // alone does not make it true.
        var report = new ReportSections { IsConversationSummary = true };
        Assert.False(report.HasContent);
        report.Kontaktgrund = "Husten.";
        report.Befund = "Lunge frei.";
        report.RR = "120/80";
        Assert.True(report.HasContent);
        // Without an overview the document text lists every section heading, even empty ones such
        // as Frühere Krankheiten, with a blank line between sections.
        Assert.Contains("Kontaktgrund:" + NewLine + "Husten." + NewLine + NewLine + "Frühere Krankheiten:", report.ToDocumentText());

        // From folds RR into Befund as an "RR: " line and leaves RR empty, so the value is printed
        // once.
        var overview = ReportOverview.From(report);
        Assert.Equal("Lunge frei.\r\n\r\nRR: 120/80", overview.Befund);
        Assert.Empty(overview.RR);
        report.Overview = overview;
        // Once an overview is set, the text is grouped under Anamnese and Befund and empty
        // sections are left out.
        Assert.Equal("Anamnese:\r\nKontaktgrund:\r\nHusten.\r\n\r\nBefund:\r\nLunge frei.\r\n\r\nRR: 120/80", report.ToDocumentText());
        Assert.False(new ReportSections { Unklarheiten = "Unklar." }.HasContent);
    }
}
