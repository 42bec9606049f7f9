/*
 * Builds a report overview with history, findings, therapy and current state from report sections,
 * and renders it as labelled text. From uses a stored overview if there is one, otherwise a plain
 * layout or a conversation-summary layout. WithCurrentLayout splits older combined text into the
 * current fields, and WithBloodPressureInFindings folds RR into the findings. ToText applies both
 * steps before joining.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace QUAVARIO;

public sealed record ReportOverview(
    string Anamnese,
    string Befund,
    string RR,
    string Therapie,
    string? AktuellerZustand = null)
{
    public static ReportOverview From(ReportSections report)
    {
        if (report.Overview != null)
            return report.Overview.WithCurrentLayout().WithBloodPressureInFindings();

        if (!report.IsConversationSummary)
        {
            // Non-summary reports carry no RR. AktuellerZustand is "" rather than null, so
            // WithCurrentLayout later returns the record unchanged.
            return new(report.Anamnese, report.Befund, "",
                Join(("Beurteilung", report.Beurteilung), ("", report.Vorgehen),
                    ("Unklarheiten", report.Unklarheiten)), "");
        }

        return new ReportOverview(
            Join(("Kontaktgrund", report.Kontaktgrund), ("Frühere Krankheiten", report.FruehereKrankheiten),
                ("Medikamente", report.Medikamente), ("Allergien", report.Allergien), ("Tabak", report.Tabak)),
            report.Befund, report.RR,
            Join(("Beurteilung", report.Beurteilung), ("", report.Therapie)), report.AktuellerZustand)
            .WithBloodPressureInFindings();
    }

    ReportOverview WithCurrentLayout()
    {
        if (AktuellerZustand != null)
            return this;

        // Matches a line holding only "Aktueller Zustand:". Text before it stays history and text
        // after it becomes the current state. Without a match, current is "", which also marks the
        // record as converted.
        var m = Regex.Match(Anamnese, @"(?m)^Aktueller Zustand:[ \t]*\r?$\n?");
        var anamnese = m.Success ? Anamnese[..m.Index].TrimEnd() : Anamnese;
        var current = m.Success ? Anamnese[(m.Index + m.Length)..].Trim() : "";
        // Drops any line holding only a "Plan:" heading from the therapy text.
        var plan = Regex.Replace(Therapie, @"(?m)^Plan:[ \t]*\r?$\n?", "").Trim();
        return this with { Anamnese = anamnese, AktuellerZustand = current, Therapie = plan };
    }

    public ReportOverview WithBloodPressureInFindings()
    {
        if (string.IsNullOrWhiteSpace(RR))
            return this;

        // With an empty Befund and RR " 120/80 ", the result is "RR: 120/80". Clearing RR makes a
        // repeat call return unchanged.
        var findings = string.Join("\r\n\r\n", new[] { Befund, $"RR: {RR.Trim()}" }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        return this with { Befund = findings, RR = "" };
    }

    /// <summary>
    /// Blank texts are skipped, an empty label emits the bare text, and parts are separated by a
    /// blank line.
    /// </summary>
    static string Join(params (string Label, string Text)[] parts) => string.Join("\r\n\r\n",
        parts.Where(p => !string.IsNullOrWhiteSpace(p.Text))
            .Select(p => p.Label.Length == 0 ? p.Text : $"{p.Label}:\r\n{p.Text}"));

    public string ToText()
    {
        var overview = WithCurrentLayout().WithBloodPressureInFindings();
        return Join(("Anamnese", overview.Anamnese), ("Befund", overview.Befund),
            ("Therapie", overview.Therapie), ("Aktueller Zustand", overview.AktuellerZustand ?? ""));
    }
}

public sealed record ReportTemplate(string Id, string Name, string[] Guidance, string[]? Headings = null)
{
    public string[] SectionNames => Headings ?? ReportTemplates.SectionNames;
    public override string ToString() => Name;
    /// <summary>
    /// Guidance is read by section position, so it needs at least as many entries as SectionNames.
    /// </summary>
    public string ModelInstructions => $"Dokumentationsvorlage: {Name}. " +
        string.Join(" ", SectionNames.Select((name, index) => $"{name}: {Guidance[index]}")) +
        " Diese Vorlage ist nur eine Gliederung, keine Quelle für Patientendaten und keine Untersuchungsempfehlung. " +
        "Nur tatsächlich im Transkript vorhandene Angaben übernehmen. Fehlende Angaben leer lassen; keine Normalbefunde, Diagnosen, Medikamente oder Maßnahmen ergänzen. " +
        "Keine Vorlagenhinweise oder Platzhalter in die Antwort kopieren. Die Inhalte werden über Referenzen auf Originalaussagen ausgewählt.";
}
