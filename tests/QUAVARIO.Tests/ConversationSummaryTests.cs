/*
 * Checks the report parser against one fixed German consultation transcript. Answer serializes a
 * model reply that contains every summary key, filled from Sound and overridden by the given
 * changes. Parse must either accept the reply, with cleaned text and evidence ids per section, or
 * throw InvalidDataException whose message names the fault. The cases cover numbers that must
 * occur in the transcript, missing sources, dosing schemes, quoted speaker lines, bracket ids and
 * the two-digit year.
 */
using System.Text.Json;

namespace QUAVARIO.Tests;

/// <summary>The report job: a model answer is checked against the transcript by ConversationSummaryGenerator.Parse.</summary>
public class ConversationSummaryTests
{
    internal const string Transcript = """
        Arzt: Was führt Sie zu mir?
        Patient: Seit drei Tagen Kopfschmerzen und seit einer halben Stunde Schwindel.
        Arzt: Hatten Sie früher Erkrankungen?
        Patient: Im Jahr 22 wurde mir die Galle entfernt.
        Arzt: Nehmen Sie Medikamente?
        Patient: Ramipril 2,5 mg morgens.
        Arzt: Der Blutdruck ist 130/85.
        Arzt: Ich verordne Ibuprofen 400 morgens, mittags und abends, eine Packung.
        """;

    /// <summary>
    /// This reply passes Parse. Kontaktgrund has no id list and names its source only through the
    /// bracket in its text, and each number and scheme used here has a wording in the transcript.
    /// </summary>
    static readonly (string Key, string Text, int[] Ids)[] Sound =
    [
        ("Kontaktgrund", "Kopfschmerzen seit 3 Tagen, Schwindel seit 30 Minuten [2].", []),
        ("FruehereKrankheiten", "Gallenentfernung im Jahr ’22.", [4]),
        ("Medikamente", "Ramipril 2.5 mg (1-0-0).", [6]),
        ("Therapie", "Ibuprofen 400 (1-1-1), eine Packung.", [8]),
        ("RR", "130/85", [7]),
    ];

    /// <summary>The sound answer as the model would send it, with the given sections replaced.</summary>
    internal static string Answer(params (string Key, string Text, int[] Ids)[] changes)
    {
        // Every key starts with empty text and no ids, so untouched sections parse as empty.
        // Changes come after Sound in the loop and overwrite the sound entry for the same key.
        var sections = ReportTemplates.SummaryKeys.ToDictionary(k => k, _ => (object)new { text = "", evidenceIds = new int[0] });
        foreach (var (key, text, ids) in Sound.Concat(changes)) sections[key] = new { text, evidenceIds = ids };
        return JsonSerializer.Serialize(sections);
    }

    [Fact]
    public void SoundAnswerIsAcceptedWithSectionsAndEvidence()
    {
        var report = ConversationSummaryGenerator.Parse(Transcript, Answer());

        // "drei" allows 3, the half hour allows 30 Minuten, "2,5" equals "2.5", the bracket becomes evidence.
        Assert.Equal("Kopfschmerzen seit 3 Tagen, Schwindel seit 30 Minuten.", report.Kontaktgrund);
        // The id 2 here comes only from the bracket in the text.
        Assert.Equal([2], report.EvidenceIds["Kontaktgrund"]);
        Assert.Equal("Gallenentfernung im Jahr ’22.", report.FruehereKrankheiten);
        Assert.Equal("Ramipril 2.5 mg (1-0-0).", report.Medikamente);
        Assert.Equal("Ibuprofen 400 (1-1-1), eine Packung.", report.Therapie);
        Assert.Equal([8], report.EvidenceIds["Therapie"]);
        Assert.Equal("130/85", report.RR);
        Assert.Empty(report.Tabak);
        Assert.Empty(report.EvidenceIds["Tabak"]);
        // The parsed report records the generator version that produced it.
        Assert.Equal(ConversationSummaryGenerator.Version, report.GeneratorVersion);
    }

    [Theory]
    [InlineData("Kontaktgrund", "Kopfschmerzen seit 4 Tagen.", new[] { 2 }, "Zahl 4 in Kontaktgrund")]
    [InlineData("AktuellerZustand", "Patient: Schwindel.", new[] { 2 }, "Keine Gesprächsabschrift")]
    [InlineData("Tabak", "Nichtraucher.", new int[0], "Tabak: Text ohne Quellen")]
    [InlineData("Medikamente", "Ramipril 2,5 mg (1-0-1).", new[] { 6 }, "Medikamente: Einnahmeschema 1-0-1")]
    [InlineData("Beurteilung", "Kopfschmerz [9].", new[] { 2 }, "Zahl 9 in Beurteilung")]
    public void FaultyAnswerIsSentBackForCorrection(string key, string text, int[] ids, string expected)
    {
        // Each row changes one section: a number the transcript lacks (4 days), text written as a
        // speaker line, text without sources, a 1-0-1 scheme against morning-only intake, and a
        // bracket id beyond the last line, which is reported as a stray number.
        var error = Assert.Throws<InvalidDataException>(() => ConversationSummaryGenerator.Parse(Transcript, Answer((key, text, ids))));
        Assert.Contains(expected, error.Message);
    }

    [Fact]
    public void ShortYearIsWrittenBackAndFullYearStays()
    {
        // When the transcript says 22, an answer that expands it to 2022 is written back as ’22. A
        // transcript that already says 2022 keeps the full year.
        var expanded = Answer(("FruehereKrankheiten", "Gallenentfernung im Jahr 2022.", [4]));
        Assert.Equal("Gallenentfernung im Jahr ’22.", ConversationSummaryGenerator.Parse(Transcript, expanded).FruehereKrankheiten);

        var fullYear = Transcript.Replace("Jahr 22", "Jahr 2022");
        Assert.Equal("Gallenentfernung im Jahr 2022.", ConversationSummaryGenerator.Parse(fullYear, expanded).FruehereKrankheiten);
    }
}
