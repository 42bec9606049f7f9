/*
 * Holds one patient case: identity, transcript snapshots, audio records, speaker labels and the
 * generated report, all stored as settable properties that System.Text.Json round-trips.
 * PrepareReportSource readies the transcript as the report source. Approve freezes the case once
 * identity, transcript and a current report are confirmed. NewRevision starts an unapproved copy
 * from an approved case. ReportSections keeps the report in one of two field layouts, whose
 * headings and values line up by index.
 */
using System.Text.Json.Serialization;

namespace QUAVARIO;

public sealed class CaseDocument
{
    public int SchemaVersion { get; set; } = 1;
    public long StorageVersion { get; set; }
    public Guid Id { get; set; } = Guid.NewGuid();
    public int Revision { get; set; } = 1;
    public string PatientId { get; set; } = "";
    public string PatientName { get; set; } = "";
    public DateTime? BirthDate { get; set; }
    public DateTime EncounterDate { get; set; } = DateTime.Today;
    public string Physician { get; set; } = "";
    public string Examination { get; set; } = "Allgemeine Sprechstunde";
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>Erkennbar einmaliger Freigabezustand; die Nutzeroberfläche enthält keinen Rückweg.</summary>
    public DateTimeOffset? ApprovedAt { get; set; }
    public string ApprovedBy { get; set; } = "";
    public string ApprovalComment { get; set; } = "";
    /// <summary>
    /// Approval depends on ApprovedAt alone, so clearing ApprovedAt, as NewRevision does, lets the
    /// case pass the approval checks again.
    /// </summary>
    public bool IsApproved => ApprovedAt.HasValue;

    /// <summary>Transkriptstand vor der letzten Erstellung des aktuellen Befunds; steuert die sichtbare Warnhinweisführung.</summary>
    public bool ReportStale { get; set; }
    public bool TranscriptionComplete { get; set; }

    /// <summary>Herkunftsangabe der Arbeitsfassung: Audiotranskript nach Aufnahmen, sonst manuell eingefügter Text.</summary>
    public string TranscriptSource => AudioTracks.Count == 0 ? "Manuell eingegebener Text" : "Audiotranskript (ggf. bearbeitet)";

    public string WorkingTranscript { get; set; } = "";
    public string LiveDraft { get; set; } = "";
    public string ReportModel { get; set; } = "";
    public string ReportTemplateId { get; set; } = ReportTemplates.FreeId;
    public ReportSections Report { get; set; } = new();
    public List<AudioTrackInfo> AudioTracks { get; set; } = [];
    public List<TranscriptSnapshot> Originals { get; set; } = [];
    public List<TranscriptSnapshot> PreviousCorrections { get; set; } = [];

    /// <summary>Optionales, nicht identifizierendes Sprecherlabel pro Transkriptzeile.</summary>
    public List<SpeakerTurn> SpeakerTurns { get; set; } = [];
    /// <summary>Case-lokales Unterscheidungslabel je Sprecher; Zuordnung zu konkreten Echtnamen erfolgt nicht.</summary>
    public Dictionary<string, string> SpeakerNames { get; set; } = [];

    /// <summary>Erstellt vor der ersten Audiotranskription deterministisch den Ausgangszustand ohne KI.</summary>
    public void PrepareReportSource()
    {
        // Approved cases are rejected first, then an empty transcript; with recordings present,
        // the text must already be marked complete and nothing else changes.
        if (IsApproved)
            throw new InvalidOperationException("Freigegebene Fassungen sind schreibgeschützt.");
        if (string.IsNullOrWhiteSpace(WorkingTranscript))
            throw new InvalidOperationException("Bitte zuerst einen Gesprächstext unter Transkript · bearbeitbar einfügen oder eine Aufnahme transkribieren.");
        if (AudioTracks.Count > 0)
        {
            if (!TranscriptionComplete)
                throw new InvalidOperationException("Bitte zuerst alle Aufnahmen vollständig transkribieren. Für reine Texttests einen neuen Fall ohne Audio verwenden.");
            return;
        }
        // Manuell eingegebener Text ist die Basis der Befundung.
        var latest = Originals.LastOrDefault();
        // A snapshot is appended only when the last one differs in text or label. Calling this
        // again with unchanged text adds nothing, and edited text adds a new snapshot while the
        // old ones are kept.
        if (latest is null || latest.Text != WorkingTranscript || latest.Engine != "Manuell eingegebener Text · Ausgangsfassung vor Befunderstellung/Freigabe")
            Originals.Add(new(DateTimeOffset.Now, WorkingTranscript, "Manuell eingegebener Text · Ausgangsfassung vor Befunderstellung/Freigabe"));
        TranscriptionComplete = true;
    }

    public void ValidateIdentity(bool requirePhysician = true)
    {
        // && binds tighter than ||, so the physician is checked only when requirePhysician is
        // true.
        if (string.IsNullOrWhiteSpace(PatientId) || string.IsNullOrWhiteSpace(PatientName) || requirePhysician && string.IsNullOrWhiteSpace(Physician))
            throw new InvalidOperationException(requirePhysician
                ? "Bitte Patienten-ID, Patientenname und verantwortlichen Arzt eintragen."
                : "Bitte Patienten-ID und Patientenname eintragen.");
        // A null BirthDate makes the lifted comparison false, so a missing date passes; only the
        // date part is compared, so today is accepted.
        if (BirthDate?.Date > DateTime.Today)
            throw new InvalidOperationException("Das Geburtsdatum liegt in der Zukunft.");
    }

    public void Approve(bool checkedByPhysician)
    {
        // Identity, including the physician, is checked before the approval state, so incomplete
        // identity is reported even on an approved case.
        ValidateIdentity();
        if (IsApproved) throw new InvalidOperationException("Diese Fassung ist bereits freigegeben.");
        // Every failure here gives the same combined message; a stale or empty report is rejected,
        // as is an unconfirmed physician check.
        if (!TranscriptionComplete || string.IsNullOrWhiteSpace(WorkingTranscript)
            || ReportStale || !Report.HasContent || !checkedByPhysician)
            throw new InvalidOperationException("Vollständiges Transkript und aktuellen Befund prüfen und die ärztliche Prüfung bestätigen.");
        ApprovedAt = DateTimeOffset.Now;
        ApprovedBy = Physician.Trim();
        ApprovalComment = "Patientenzuordnung, Transkript und Befund ärztlich geprüft.";
    }

    public CaseDocument NewRevision()
    {
        if (!IsApproved) throw new InvalidOperationException("Nur freigegebene Fassungen benötigen eine neue Revision.");
        // The JSON round trip makes a deep copy that shares no lists with the approved case. Id,
        // transcripts and report carry over, and get-only members such as IsApproved are
        // recomputed from the copied data.
        var copy = System.Text.Json.JsonSerializer.Deserialize<CaseDocument>(System.Text.Json.JsonSerializer.Serialize(this))!;
        // For example, an approved revision 2 yields an unapproved revision 3 with the same Id;
        // the original object stays approved.
        copy.Revision++;
        copy.ApprovedAt = null;
        copy.ApprovedBy = "";
        copy.ApprovalComment = "";
        return copy;
    }
}

/// <summary>
/// Holds either a ten-field conversation summary or a five-field section report, chosen by
/// IsConversationSummary; fields of the inactive layout remain stored but GetValues ignores them.
/// </summary>
public sealed class ReportSections
{
    public bool IsConversationSummary { get; set; }
    public string Allergien { get; set; } = "";
    public string RR { get; set; } = "";
    public string Kontaktgrund { get; set; } = "";
    public string FruehereKrankheiten { get; set; } = "";
    public string Medikamente { get; set; } = "";
    public string Tabak { get; set; } = "";
    public string AktuellerZustand { get; set; } = "";
    public string Therapie { get; set; } = "";
    public string GeneratorVersion { get; set; } = "";
    public string SourceTranscript { get; set; } = "";
    public Dictionary<string, int[]> EvidenceIds { get; set; } = [];
    public ReportOverview? Overview { get; set; }
    public bool SourceBound { get; set; }
    public bool ManuallyEdited { get; set; }
    public string Anamnese { get; set; } = "";
    public string Befund { get; set; } = "";
    public string Beurteilung { get; set; } = "";
    public string Vorgehen { get; set; } = "";
    public string Unklarheiten { get; set; } = "";

    /// <summary>
    /// A structured Overview takes precedence. Otherwise a section report counts as filled only
    /// through its first four fields, so text in Unklarheiten alone is not enough, while a summary
    /// checks all ten.
    /// </summary>
    public bool HasContent => Overview is not null
        ? !string.IsNullOrWhiteSpace(Overview.ToText())
        : (IsConversationSummary ? GetValues() : [Anamnese, Befund, Beurteilung, Vorgehen])
            .Any(s => !string.IsNullOrWhiteSpace(s));

    public string[] GetHeadings() => IsConversationSummary ? ReportTemplates.SummaryHeadings : ReportTemplates.SectionNames;
    public string[] GetValues() => IsConversationSummary
        ? [Kontaktgrund, FruehereKrankheiten, Medikamente, Tabak, AktuellerZustand, Befund, Therapie, Allergien, RR, Beurteilung]
        : [Anamnese, Befund, Beurteilung, Vorgehen, Unklarheiten];

    public void SetValues(string[] values)
    {
        // Any difference from the current values drops the Overview, making the text fields
        // authoritative. The report is marked manually edited only when it carries evidence links.
        if (!GetValues().SequenceEqual(values))
        { Overview = null; if (EvidenceIds.Count > 0) ManuallyEdited = true; }
        if (IsConversationSummary)
        {
            // A summary needs at least five values; entries from index 5 onward default to empty,
            // so a five-element array clears Befund through Beurteilung.
            var (contact, previous, meds, smoking, current, exam, therapy, allergies, rr, assessment) =
                (values[0], values[1], values[2], values[3], values[4],
                 values.Length > 5 ? values[5] : "", values.Length > 6 ? values[6] : "",
                 values.Length > 7 ? values[7] : "", values.Length > 8 ? values[8] : "",
                 values.Length > 9 ? values[9] : "");
            Kontaktgrund = contact; FruehereKrankheiten = previous; Medikamente = meds;
            Tabak = smoking; AktuellerZustand = current;
            Befund = exam; Therapie = therapy; Allergien = allergies; RR = rr; Beurteilung = assessment;
        }
        else
        {
            // A section report needs at least five values; any extra values are ignored.
            var (s, b, a, p, u) = (values[0], values[1], values[2], values[3], values[4]);
            Anamnese = s; Befund = b; Beurteilung = a; Vorgehen = p; Unklarheiten = u;
        }
    }

    /// <summary>
    /// Without an Overview, each section becomes its heading, a colon and a line break followed by
    /// its text, with a blank line between sections.
    /// </summary>
    public string ToDocumentText()
        => Overview?.ToText() ?? string.Join(Environment.NewLine + Environment.NewLine,
            GetHeadings().Select((heading, index) => heading + ":" + Environment.NewLine + GetValues()[index]));
}

public sealed class AudioTrackInfo
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Role { get; set; } = "Gespräch";
    public string Device { get; set; } = "";
    public string FilePath { get; set; } = "";
    /// <summary>Verlustfreie Kopie der exakt aufgenommenen Masse; FilePath ist nur die Arbeitskodierung für Whisper.</summary>
    public string LosslessFilePath { get; set; } = "";
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.Now;
    public string State { get; set; } = "Vorbereitet";

    /// <summary>Bei alten Akten ohne LosslessFilePath bleibt FilePath bewusst transkriptionsfähig.</summary>
    [JsonIgnore]
    public string TranscriptionPath => string.IsNullOrEmpty(LosslessFilePath) || !File.Exists(LosslessFilePath) ? FilePath : LosslessFilePath;
    /// <summary>
    /// Shows role, file name of the working encoding and state, for example Gespräch · a.wav ·
    /// Vorbereitet.
    /// </summary>
    public override string ToString() => $"{Role} · {Path.GetFileName(FilePath)} · {State}";
}
