/*
 * Tests the static medication helpers on short German sentences. MedicationSchedule turns spoken
 * time words into dose schemes, keeps only units the source states and reports missing ones.
 * TherapyFormatting adds a default package, MedicationPlacement flags a new prescription placed in
 * the history, and AllergyAnswers keeps a plain denial of an antibiotic allergy. Every assertion
 * pins exact output text.
 */
namespace QUAVARIO.Tests;

/// <summary>Dosing schedules, units, packages, placement of new prescriptions and the antibiotic allergy answer.</summary>
public class MedicationRulesTests
{
    [Fact]
    public void TimeWordsBecomeSchedules()
    {
        // Spoken strengths ("vierhundert") are read as digits; "zur Nacht" adds a fourth slot.
        Assert.Equal("Ibuprofen (1-0-1); Ramipril (0-0-0-1); Metoprolol (2-0-0,5)",
            MedicationSchedule.PromptHints("Ibuprofen vierhundert morgens und abends. Ramipril 5 mg zur Nacht. Metoprolol 47,5 morgens zwei, abends eine halbe."));
    }

    [Fact]
    public void ThreeTimesDailyBecomesScheduleOnlyInTherapy()
    {
        const string source = "Ibuprofen 400 3 mal täglich.";
        Assert.Equal("Ibuprofen 400 (1-1-1).", MedicationSchedule.FormatTherapySchedules(source, "Ibuprofen 400 3 mal täglich."));
        // Allowed does not list the 1-1-1 scheme that FormatTherapySchedules writes into the
        // therapy text.
        Assert.DoesNotContain("1-1-1", MedicationSchedule.Allowed(source, "Ibuprofen", "400"));
        // A frequency with an explicit amount is not turned into a schedule.
        Assert.Equal("Ibuprofen 400 3 mal täglich 2 Tabletten.",
            MedicationSchedule.FormatTherapySchedules("Ibuprofen 400 3 mal täglich 2 Tabletten.", "Ibuprofen 400 3 mal täglich 2 Tabletten."));
    }

    [Fact]
    public void StatedUnitsAreKeptAndUnstatedRemoved()
    {
        const string source = "Ramipril fünf Milligramm morgens, Ibuprofen 400 abends.";
        // mg stays on Ramipril because the source says "Milligramm"; it is removed from Ibuprofen,
        // whose unit is never stated.
        Assert.Equal("Ramipril 5 mg (1-0-0), Ibuprofen 400 (0-0-1)",
            MedicationSchedule.RemoveUnstatedUnits(source, "Ramipril 5 mg (1-0-0), Ibuprofen 400 mg (0-0-1)"));
        // Dropping a unit that the source states gives exactly one problem.
        Assert.Single(MedicationSchedule.CheckUnits(source, "Ramipril 5 (1-0-0)"));
    }

    [Fact]
    public void DefaultPackageOnlyWhereSourceNamesOne()
    {
        // "eine Packung" gives N1 for Ibuprofen, while Pantoprazol, with no package mentioned, is
        // left unchanged.
        Assert.Equal("Ibuprofen 400 N1 (1-1-1). Pantoprazol 20 (1-0-0).", TherapyFormatting.AddDefaultPackages(
            "Arzt: Ich verordne Ibuprofen 400, eine Packung. Pantoprazol 20 morgens.",
            "Ibuprofen 400 (1-1-1). Pantoprazol 20 (1-0-0)."));
    }

    [Fact]
    public void NewPrescriptionInHistoryIsFlagged()
    {
        var passages = ReportEvidence.Split("Arzt: Ich verordne Ihnen Ibuprofen 400 bei Bedarf.\nPatient: Ich nehme Ramipril 5 mg.\nArzt: Ramipril nehmen Sie ab heute 10 mg.");
        // Ramipril was taken before, so only the purely new Ibuprofen is out of place in the history.
        var report = new ReportSections { IsConversationSummary = true, Medikamente = "Ibuprofen 400 bei Bedarf. Ramipril 5 mg.", Therapie = "Ibuprofen 400 bei Bedarf." };
        // Exactly one problem, naming the drug in quotes.
        var problem = Assert.Single(MedicationPlacement.Check(passages, report));
        Assert.Contains("'Ibuprofen'", problem);
    }

    [Fact]
    public void PlainNoToAntibioticAllergyIsKeptAsDenial()
    {
        const string transcript = "Arzt: Sind Sie allergisch gegen Antibiotika?\nPatient: Nein.";
        var report = new ReportSections { Allergien = "Keine Angabe zu Allergien gegen Antibiotika." };
        AllergyAnswers.PreserveExplicitDenial(ReportEvidence.Split(transcript), report);
        Assert.Equal("Allergie gegen Antibiotika verneint.", report.Allergien);
        // The evidence ids are the question and the answer, the first two statements.
        Assert.Equal([1, 2], report.EvidenceIds["Allergien"]);

        var qualified = new ReportSections();
        AllergyAnswers.PreserveExplicitDenial(ReportEvidence.Split(transcript + "\nPatient: Aber Penicillin vertrage ich nicht."), qualified);
        // A later statement that qualifies the "Nein." prevents the denial, so Allergien stays
        // empty.
        Assert.Empty(qualified.Allergien);
    }
}
