/*
 * Defines the report templates, formats and renames speaker-labelled transcript lines, and runs
 * rule-based checks of a generated summary report against its transcript. ReportTemplates.Get
 * resolves a template id and falls back to Free. SpeakerLabels.Format writes lines shaped like
 * "[HH:mm:ss] [A1/S2] Name: text", and Rename rewrites the name part of lines with exactly that
 * shape, so both depend on one layout. SummaryQualityChecks.Check splits the transcript into
 * passages, widens each section's cited passage ids with question/answer context, and collects
 * German issue messages for report statements that the cited sources or the transcript do not
 * support.
 */
using System.Text.RegularExpressions;

namespace QUAVARIO;

public static class ReportTemplates
{
    /// <summary>
    /// Get compares ids with string ==, which is ordinal and case-sensitive, so an id must match
    /// these constants exactly.
    /// </summary>
    public const string GeneralPracticeId = "general-practice-v1", FreeId = "free-v1", SummaryId = "general-practice-summary-v2";
    /// <summary>
    /// SummaryKeys, SummaryHeadings and the Summary instructions are parallel arrays. Index i of
    /// each refers to the same section, and Check reads report.GetValues()[i] by that index, so
    /// reordering one of them means reordering all of them.
    /// </summary>
    public static readonly string[] SummaryKeys =
    [
        "Kontaktgrund", "FruehereKrankheiten", "Medikamente", "Tabak", "AktuellerZustand", "Befund", "Therapie", "Allergien", "RR", "Beurteilung"
    ];
    public static readonly string[] SummaryHeadings =
    [
        "Kontaktgrund", "Frühere Krankheiten", "Medikamente", "Tabak", "Aktueller Zustand", "Befund", "Therapie", "Allergien", "RR", "Beurteilung"
    ];
    /// <summary>
    /// The five instruction strings of Free and GeneralPractice follow this same order: complaints,
    /// findings, assessment, plan and points left unclear.
    /// </summary>
    public static readonly string[] SectionNames = ["Anamnese", "Befund", "Beurteilung", "Vorgehen", "Unklarheiten"];

    /// <summary>
    /// Free passes null headings and is also what Get returns for any unrecognised id.
    /// </summary>
    public static readonly ReportTemplate Free = new(FreeId, "Freie Dokumentation", [
        "Nur kurze Bezeichnungen tatsächlich vorhandener Symptome und deren genannte Dauer, zum Beispiel Halsschmerzen oder Fieber – seit drei Tagen. Eine eindeutige bestätigende Antwort auf eine Symptomfrage zählt als berichtetes Symptom. " +
        "Keine ganzen Sätze, verneinten Symptome, Stärke oder zusätzlichen Beschreibungen. Keine Medikamente, Allergien, Vorerkrankungen oder Gesprächsfloskeln.",
        "Ausdrücklich genannte Untersuchungs- und Messbefunde.",
        "Ausdrücklich geäußerte ärztliche Einschätzung; keine eigene Bewertung ableiten.",
        "Im Gespräch vereinbarte Maßnahmen und weitere Termine.",
        "Widersprüchliche oder unverständliche Aussagen zur Prüfung."
    ], null);

    /// <summary>
    /// Unlike Free, this template tells the model to keep negated or uncertain complaints for
    /// review instead of dropping them, while never listing them as positive symptoms.
    /// </summary>
    public static readonly ReportTemplate GeneralPractice = new(GeneralPracticeId, "Allgemeinmedizin · Symptomliste", [
        "Nur kurze Bezeichnungen tatsächlich vorhandener Symptome und deren genannte Dauer, zum Beispiel Bauchschmerzen oder Fieber – seit gestern. Eine eindeutige bestätigende Antwort auf eine Symptomfrage zählt als berichtetes Symptom. " +
        "Keine ganzen Sätze oder zusätzlichen Beschreibungen. Verneinte oder unsichere Beschwerden außerhalb der Anamnese zur Prüfung erhalten, niemals als positive Symptome ausgeben. " +
        "Keine Medikation, Allergien, Vorerkrankungen, Diagnosen, Gesprächsfloskeln oder unbestätigte Arztfragen.",
        "Genannte Vitalwerte und körperliche Untersuchungsbefunde sowie vorliegende Labor- oder sonstige Untersuchungsergebnisse. Zahlen, Einheiten und Körperseiten unverändert übernehmen; Patientenschilderungen bleiben in der Anamnese.",
        "Nur die ausdrücklich geäußerte ärztliche Einschätzung einschließlich genannter Diagnosen oder Verdachtsdiagnosen. Unsicherheit und Verdachtsstatus erhalten.",
        "Besprochene Behandlung und Medikamentenänderungen mit Dosierung; vereinbarte Untersuchungen, Überweisungen, Kontrollen und genannte Hinweise zur Wiedervorstellung. Nichts selbst empfehlen.",
        "Unklare Sprecherzuordnung, unverständliche Angaben und widersprüchliche Aussagen zur ärztlichen Prüfung. Fehlende Angaben sind nicht automatisch unauffällige Befunde."
    ], null);

    /// <summary>
    /// Several of these ten instructions state rules that SummaryQualityChecks.Check also tests
    /// after generation. These include keeping new medication in Therapie, measured blood pressure
    /// in RR, and allergy questions together with their answers.
    /// </summary>
    public static readonly ReportTemplate Summary = new(SummaryId, "Allgemeinmedizin · Gesprächszusammenfassung", [
        "Kurzer Absatz zu Anlass, Hauptbeschwerden und deren jeweiligem Beginn. Keine neu abgeleitete Diagnose.",
        "Nur frühere oder chronische Erkrankungen und Familienanamnese, eindeutig voneinander getrennt. Aktuelle Beschwerden und aktuelle Symptomverneinungen sind keine früheren Krankheiten. Verneinungen nur im tatsächlich erfragten Umfang; keine pauschale Gesundheit ergänzen.",
        "Ausschließlich bereits vor diesem Gespräch eingenommene oder früher verwendete Medikamente mit genannter Dosis, Einnahmehäufigkeit, letzter Einnahme und Indikation. Neu verordnete Medikamente und heute vereinbarte Änderungen ausschließlich in Therapie dokumentieren, nicht in der Anamnese wiederholen. Bei einer Dosisänderung darf hier nur die bisherige Dosis stehen; die neue Dosis gehört in Therapie. Nichts ergänzen; keine zusätzliche Einnahme aus Regelmedikation ableiten.",
        "Genannter Rauchstatus, Menge und Verlauf. Fehlende Angaben leer lassen.",
        "Kompakter Absatz mit Patientenbeschwerden, Begleitsymptomen, Verlauf, selbst berichteten Messwerten, relevanten Verneinungen und Einschränkungen. Ärztliche Untersuchungsbefunde in Befund, gemessenen Blutdruck in RR, Maßnahmen in Therapie dokumentieren. Keine eigenen Empfehlungen.",
        "Aktuelle Angaben wie keine Schmerzen beim Wasserlassen oder kein auffälliger Urin hier als Patientenangabe kennzeichnen, niemals unter frühere Krankheiten. Darüber hinaus ausschließlich tatsächlich mitgeteilte ärztliche Untersuchungsbefunde und Messwerte, einschließlich Lokalisation, Seite, Verneinungen und Einschränkungen. Keine Patientenschilderung als objektiven Befund ausgeben. Nicht untersuchte oder nur geplante Untersuchungen ergeben keinen Normalbefund. Knappe fachsprachliche Sätze, keine eigene Diagnose.",
        "Ausschließlich ausdrücklich vereinbarte oder durchgeführte Therapie. Medikament, Stärke, Dosis, Einnahmeschema wie 1-0-1, Dauer, Bedarfsregel und Höchstmenge exakt erhalten. Keine Dosierung ergänzen oder umrechnen. Verordnete Heilmittel mit Art, Anzahl, Frequenz und Seite erhalten, soweit genannt. Bestehende Medikation allein ist keine neue Therapie. Abgesetzte, abgelehnte, bedingte und bereits erfolgte Maßnahmen unterscheidbar dokumentieren. Keine eigene Behandlung empfehlen.",
        "Ausdrücklich genannte Allergien oder deren verneinte beziehungsweise unsichere Kenntnis. Eine Antwort Nein auf Sind Sie allergisch auf Antibiotika ergibt Allergie gegen Antibiotika verneint, niemals Keine Angabe. Frage und Antwort gemeinsam belegen. Den erfragten Umfang nicht auf alle Allergien erweitern. Keine bekannt ist nicht gleich gesichert keine Allergien. Fehlende Angaben leer lassen.",
        "Nur ausdrücklich gemessener Blutdruck mit beiden Werten, Einheit und Zeitpunkt oder Bedingungen, soweit genannt. Keine Messwerte aus anderen Zahlen ableiten. Hier statt im Befund wiedergeben.",
        "Nur ausdrücklich geäußerte ärztliche Beurteilung, Verdachtsdiagnose oder Einschätzung. Keine eigene Diagnose oder Interpretation aus Symptomen oder Untersuchungsbefunden erzeugen. Fehlende Angaben leer lassen."
    ], SummaryHeadings);

    /// <summary>
    /// Summary comes first, and Get returns the first template whose Id matches.
    /// </summary>
    public static IReadOnlyList<ReportTemplate> All { get; } = [Summary, GeneralPractice, Free];

    /// <summary>
    /// An unknown id yields Free instead of an exception. For example, "general-practice-v1" gives
    /// GeneralPractice and "x" gives Free.
    /// </summary>
    public static ReportTemplate Get(string id) => All.FirstOrDefault(t => t.Id == id)
        ?? Free;
}
public static class SpeakerLabels
{
    /// <summary>
    /// The "N" format writes the GUID as 32 hex digits without hyphens, followed by a colon and the
    /// zero-based speaker number. This is the lookup key into doc.SpeakerNames used by Name.
    /// </summary>
    public static string Key(Guid track, int speaker) => $"{track:N}:{speaker}";
    /// <summary>
    /// Both numbers are shown one-based. For example, trackIndex 0 and speaker 1 give "A1/S2", and
    /// any negative speaker gives "A1/unklar".
    /// </summary>
    public static string Marker(int trackIndex, int speaker) => $"A{trackIndex + 1}/" + (speaker < 0 ? "unklar" : $"S{speaker + 1}");
    /// <summary>
    /// Resolution order: a negative speaker gets the fixed overlap label, then a stored non-blank
    /// name is used, otherwise a default such as "Sprecher 3" for speaker 2.
    /// </summary>
    public static string Name(CaseDocument doc, Guid track, int speaker) => speaker < 0
        ? "Überlappung / Zuordnung unklar"
        : doc.SpeakerNames.TryGetValue(Key(track, speaker), out var name) && !string.IsNullOrWhiteSpace(name) ? name : $"Sprecher {speaker + 1}";
    public static string Format(CaseDocument doc, SpeakerTurn turn)
    {
        // The A-number comes from the track's position in AudioTracks, so reordering the tracks
        // changes the markers that Format and Rename produce.
        var trackIndex = doc.AudioTracks.FindIndex(t => t.Id == turn.TrackId);
        if (trackIndex < 0) throw new InvalidDataException("Aufnahme zum Sprecherabschnitt fehlt.");
        // The wall-clock time is the track start plus the turn offset in seconds. For example, a
        // start of 09:58:50 plus 75.5 s gives 10:00:05.5, printed as "10:00:05".
        var absolute = doc.AudioTracks[trackIndex].StartedAt + TimeSpan.FromSeconds(turn.Start);
        // A blank turn still produces a complete line with the placeholder after the colon, so the
        // line keeps the shape Rename matches.
        var text = string.IsNullOrWhiteSpace(turn.Text) ? "[Kein sicherer Text erkannt – Audio prüfen]" : turn.Text;
        return $"[{absolute:HH:mm:ss}] [{Marker(trackIndex, turn.Speaker)}] {Name(doc, turn.TrackId, turn.Speaker)}: {text}";
    }
    /// <summary>
    /// Rename edits the existing transcript text instead of regenerating it, so manual edits to the
    /// spoken text survive. Only lines whose marker equals this trackIndex/speaker pair change.
    /// </summary>
    public static string Rename(string transcript, int trackIndex, int speaker, string name)
    {
        // The name is captured as everything up to the first colon, so a colon in the name would
        // cut off later renames. Brackets or line breaks would break the "[time] [marker]" line
        // shape. An empty name passes and produces "[..] [A1/S1] :".
        if (name.Length > 60 || name.IndexOfAny(['\r', '\n', ':', '[', ']']) >= 0) throw new InvalidOperationException("Sprechername: höchstens 60 Zeichen, ohne Doppelpunkt, Klammern oder Zeilenumbruch.");
        var marker = Regex.Escape(Marker(trackIndex, speaker));
        // (?m) lets ^ match at every line start. Group 1 keeps the timestamp and marker, and
        // [^:\r\n]* is the old name that gets replaced. The MatchEvaluator inserts the name
        // literally, so "$" in a name is not read as a substitution. For example, "[10:00:05]
        // [A1/S2] Sprecher 2: Ja" renamed to "Patientin" becomes "[10:00:05] [A1/S2] Patientin:
        // Ja".
        return Regex.Replace(transcript, @"(?m)^(\[\d{2}:\d{2}:\d{2}\] \[" + marker + @"\]) [^:\r\n]*:", m => m.Groups[1].Value + " " + name + ":");
    }
}

public static class SummaryQualityChecks
{
    /// <summary>
    /// Returns the selected ids together with every passage of their turns, plus the neighbouring
    /// question or answer turns, in ascending order.
    /// </summary>
    public static int[] WithQuestionContext(IReadOnlyCollection<ReportPassage> passages, IEnumerable<int> selected)
    {
        var turns = new List<List<ReportPassage>>();
        // Ordering by Id makes the turns follow transcript order. Consecutive passages with the
        // same SpeakerContext share one turn.
        foreach (var passage in passages.OrderBy(p => p.Id))
        {
            // Each "Unbekannt" passage starts its own turn, and the passage after it starts a new
            // one as well, so unknown-speaker passages never merge with others.
            if (turns.Count == 0 || passage.SpeakerContext == "Unbekannt" || turns[^1][0].SpeakerContext != passage.SpeakerContext) turns.Add([]);
            turns[^1].Add(passage);
        }
        // Maps each passage id to its turn index. ToDictionary throws if two passages share an Id.
        var owner = turns.SelectMany((turn, index) => turn.Select(p => (p.Id, index))).ToDictionary(x => x.Id, x => x.index);
        // A turn counts as a prompt if any of its passages is a question, or if its speaker label
        // starts with Arzt/Ärztin in any case. This means every physician turn is treated as a
        // prompt, even without a question.
        static bool Prompt(List<ReportPassage> turn) => turn.Any(GroundedSummary.IsQuestion) || Regex.IsMatch(turn[0].SpeakerContext, @"^(Arzt|Ärztin)\b", RegexOptions.IgnoreCase);
        var result = new HashSet<int>();
        // Every selected id must exist in passages, or owner[id] throws. Check filters the ids
        // against byId before calling this method.
        foreach (var id in selected.Distinct())
        {
            var index = owner[id];
            var turn = turns[index];
            result.UnionWith(turn.Select(p => p.Id));
            // An unknown-speaker turn adds only itself, because no question/answer relation to its
            // neighbours can be assumed.
            if (turn[0].SpeakerContext == "Unbekannt") continue;
            // Context reaches only one turn on each side and is not chained. Example: with turns
            // T0 Arzt [1,2], T1 Patient [3], T2 Arzt [4], T3 Patient [5], selecting 3 gives
            // [1,2,3], while selecting 4 gives [4,5], plus [3] only if T1 contains a question.
            if (index > 0 && Prompt(turns[index - 1])) result.UnionWith(turns[index - 1].Select(p => p.Id));
            if (Prompt(turn) && index + 1 < turns.Count) result.UnionWith(turns[index + 1].Select(p => p.Id));
        }
        return [.. result.Order()];
    }

    public static string[] Check(string transcript, ReportSections report)
    {
        // ToDictionary throws if the split produces duplicate passage ids.
        var passages = ReportEvidence.Split(transcript);
        var byId = passages.ToDictionary(p => p.Id);
        var issues = new List<string>();
        // The per-section checks compare a section only against its own cited sources plus their
        // context, not against the whole transcript. The flight check is the exception, because it
        // also tests the transcript.
        for (var i = 0; i < ReportTemplates.SummaryKeys.Length; i++)
        {
            var key = ReportTemplates.SummaryKeys[i];
            // This assumes GetValues returns values in SummaryKeys order; an index mismatch would
            // test the wrong section. GetValues is called again on every iteration.
            var value = report.GetValues()[i];
            // Cited ids that match no passage are dropped silently. A key with no evidence gives
            // an empty source, so any diagnosis term found in that section is flagged.
            var selected = WithQuestionContext(passages, report.EvidenceIds.GetValueOrDefault(key, []).Where(byId.ContainsKey));
            var source = string.Join(" ", selected.Select(id => GroundedSummary.SourceText(byId[id])));
            // Here diagnosis is the report-side Pattern and pattern is the source-side
            // Confirmation. Only the first occurrence of each term in the value is reported.
            foreach (var (diagnosis, pattern) in Diagnoses)
            {
                var match = Regex.Match(value, diagnosis, RegexOptions.IgnoreCase);
                if (match.Success && !Regex.IsMatch(source, pattern, RegexOptions.IgnoreCase))
                    issues.Add($"{key}: Die Bezeichnung '{match.Value}' ist durch die angegebenen Quellen nicht ausdrücklich belegt. Keine Diagnose aus einer Medikation ableiten; ursprünglichen Beschwerde-/Einnahmegrund erhalten oder passende tatsächliche Quelle angeben.");
            }
            // The source pattern allows up to 20 characters between "Blut" and a form of
            // "erbrechen", in either order.
            if (Regex.IsMatch(value, @"Blutbrechen|Bluterbrechen|Hämatemese|Erbrechen\s+von\s+Blut", RegexOptions.IgnoreCase)
                && !Regex.IsMatch(source, @"Blut.{0,20}(?:erbroch|erbrech)|(?:erbroch|erbrech).{0,20}Blut|Blutbrechen|Bluterbrechen|Hämatemese", RegexOptions.IgnoreCase))
                issues.Add($"{key}: Bluthusten und Bluterbrechen nicht vertauschen. 'Blutbrechen' ist hier nicht belegt; den tatsächlich erfragten Blutungsort mit seiner Antwort wiedergeben.");
            // Hours of flying are looked for in the whole transcript, while the days-as-duration
            // wording is looked for in the section value.
            if (Regex.IsMatch(transcript, @"Stunden.{0,20}geflogen|Flug.{0,20}Stunden", RegexOptions.IgnoreCase)
                && Regex.IsMatch(value, @"Flug(?:reise)?.{0,45}(?:Tagen?\s+Dauer|Dauer.{0,15}Tagen?)", RegexOptions.IgnoreCase))
                issues.Add($"{key}: Zeitpunkt und Dauer der Flugreise wurden vertauscht. Den Zeitpunkt 'vor ... Tagen' und die tatsächliche Flugdauer in Stunden getrennt wiedergeben.");
            // The lookahead keeps the word "sehr" by itself from counting as evidence of a vision
            // symptom.
            if (Regex.IsMatch(value, @"Seheindruck|Sehvorgang|Sehvermögen|Sehkraft|Sehstörung", RegexOptions.IgnoreCase)
                && !Regex.IsMatch(source, @"seh(?!r\b)\w*|Aug\w*|blind|Visus|Doppelbild|verschwommen", RegexOptions.IgnoreCase))
                issues.Add($"{key}: Ein Sehsymptom ist in den Quellen nicht ausdrücklich belegt. Bildhafte Aussagen im gesamten Gesprächskontext verstehen; bei Unsicherheit die kurze Originalformulierung erhalten, kein Organsymptom erfinden.");
            // The day word must appear within 30 characters after the intake phrase and must also
            // appear in the cited sources. For example, "letzte Einnahme gestern" with sources
            // saying only "jeden zweiten Tag" is flagged.
            var lastIntake = Regex.Match(value, @"(?:letzte\w*\s+Einnahme|zuletzt\s+eingenommen).{0,30}\b(?<time>gestern|heute|vorgestern)\b", RegexOptions.IgnoreCase);
            if (lastIntake.Success && !Regex.IsMatch(source, @"\b" + lastIntake.Groups["time"].Value + @"\b", RegexOptions.IgnoreCase))
                issues.Add($"{key}: Der genannte Tag der letzten Einnahme fehlt in den Quellen. Nicht aus dem Einnahmeintervall zurückrechnen; nur die ausdrücklich genannte Einnahme oder geplante Einnahme dokumentieren.");
        }
        issues.AddRange(MedicationPlacement.Check(passages, report));
        // ids is the union of cited ids across all sections; the relevance loop below uses it to
        // find passages that no section cites.
        var ids = report.EvidenceIds.Values.SelectMany(ids => ids).ToHashSet();
        var reportText = report.ToDocumentText();
        // For example, "Verband wurde heute angelegt" captures action "Verband" and time "heute".
        // Only the Therapie field is searched, and only for the time word. Repeated matches
        // produce identical messages, which the final Distinct removes.
        foreach (Match action in Regex.Matches(transcript, @"\b(?<action>[\p{L}]+)(?:\s+wurde)?\s+(?<time>heute|gestern)\s+(?:durchgeführt|verabreicht|angelegt|gegeben)\b", RegexOptions.IgnoreCase))
            if (!Regex.IsMatch(report.Therapie, @"\b" + action.Groups["time"].Value + @"\b", RegexOptions.IgnoreCase))
                issues.Add($"Therapie: Den ausdrücklich genannten Zeitpunkt '{action.Groups["time"].Value}' der bereits erfolgten Maßnahme '{action.Groups["action"].Value}' erhalten.");
        // This and the following cross-document checks search the full report text, so any section
        // may carry the required statement.
        if (Regex.IsMatch(transcript, @"nicht\s+sicher\s+allein", RegexOptions.IgnoreCase) && !Regex.IsMatch(reportText, @"nicht.{0,30}(?:sicher|allein)|allein.{0,30}(?:unsicher|Sicher)", RegexOptions.IgnoreCase))
            issues.Add("Die ausdrücklich genannte Unsicherheit, allein sicher bleiben zu können, fehlt. Diese Selbstaussage zusätzlich zu den vereinbarten Maßnahmen dokumentieren.");
        if (Regex.IsMatch(transcript, @"welcher\s+Tag.{0,40}[\r\n]+Patient:\s*Ich bin mir nicht sicher", RegexOptions.IgnoreCase) && !Regex.IsMatch(reportText, @"Orientier|Wochentag|Datum|Tag.{0,30}(?:unsicher|sicher)|unsicher.{0,30}Tag", RegexOptions.IgnoreCase))
            issues.Add("Die unsichere Angabe zum aktuellen Tag fehlt. Unsicherheit zur zeitlichen Orientierung erhalten; bloße Konzentrationsprobleme ersetzen diese Aussage nicht.");
        if (Regex.IsMatch(transcript, @"Stunden.{0,20}geflogen|Flug.{0,20}Stunden", RegexOptions.IgnoreCase))
        {
            // A report denying immobility is accepted only if the transcript states that denial
            // explicitly.
            if (!Regex.IsMatch(reportText, @"Stunden", RegexOptions.IgnoreCase)) issues.Add("Die ausdrücklich genannte Flugdauer in Stunden fehlt. Dauer und Zeitpunkt der Reise getrennt erhalten.");
            if (Regex.IsMatch(reportText, @"Keine.{0,30}Immobilität|Immobilität.{0,15}verneint", RegexOptions.IgnoreCase)
                && !Regex.IsMatch(transcript, @"(?:keine|ohne)\s+(?:längere\s+)?Immobilität|Immobilität\?\s*Patient:\s*Nein", RegexOptions.IgnoreCase))
                issues.Add("Eine fehlende Immobilität ist nicht ausdrücklich belegt. Die Verneinung einer Verletzung nicht auf die lange Reise oder Immobilität ausdehnen.");
        }
        // All three conditions are required: an every-other-day schedule, a report calling it an
        // interruption, and no interruption wording anywhere in the transcript.
        if (Regex.IsMatch(transcript, @"jeden\s+zweiten\s+(?:Tag|Morgen)", RegexOptions.IgnoreCase)
            && Regex.IsMatch(reportText, @"Einnahme.{0,25}unterbrochen|Medikation.{0,25}pausiert", RegexOptions.IgnoreCase)
            && !Regex.IsMatch(transcript, @"unterbrochen|pausiert|abgesetzt|vergessen", RegexOptions.IgnoreCase))
            issues.Add("Ein planmäßiger einnahmefreier Tag ist keine Therapieunterbrechung. Nur Einnahmeintervall, heute keine Einnahme und ausdrücklich genannten nächsten Termin wiedergeben.");
        // Each tuple holds an announcement pattern, a completed-action pattern and a label. A
        // report that states completion is flagged only when the transcript announces the action
        // but never states that it was completed.
        foreach (var (commitment, completion, label) in new[]
        {
            (@"wir\s+(?:rufen|alarmieren)|(?:ich\s+)?rufe\s+sofort", @"(?:Rettungsdienst.{0,30}(?:(?:ist|bereits|schon)\s+erfolgt|alarmiert\s+worden|wurde\s+alarmiert)|\b(?:rief|alarmierte)\b.{0,25}Rettungsdienst|Alarmierung.{0,40}(?:(?:ist|bereits|schon)\s+erfolgt|erfolgte))", "Rettungsdienstalarmierung"),
            (@"wir\s+(?:organisieren|veranlassen)", @"(?:Notfallabklärung\s+wurde\s+organisiert|wurde.{0,35}Notfallabklärung\s+veranlasst)", "Notfallabklärung"),
            (@"Dürfen\s+wir.{0,50}hinzuholen", @"Schwester[^.\r\n]{0,40}(?:wurde|bereits|schon)[^.\r\n]{0,20}(?:hinzugezogen|hinzugeholt)", "Hinzuholen einer Unterstützung")
        })
            if (Regex.IsMatch(transcript, commitment, RegexOptions.IgnoreCase) && Regex.IsMatch(reportText, completion, RegexOptions.IgnoreCase)
                && !Regex.IsMatch(transcript, completion, RegexOptions.IgnoreCase))
                issues.Add($"{label}: Die angekündigte oder vereinbarte Maßnahme nicht als bereits abgeschlossen dokumentieren. Zeitlichen Status des Originals erhalten.");
        // A passage is relevant when its source text mentions one of the listed topics. Question
        // passages qualify only if their own Text mentions pregnancy.
        foreach (var passage in passages.Where(p => Regex.IsMatch(GroundedSummary.SourceText(p), @"schwanger|Schwangerschaft|Unterstützung|hilft|Notfallhilfe|organisier|(?:ruf|alarmier).{0,40}Rettungsdienst|bleiben\s+(?:jetzt\s+)?bei\s+uns", RegexOptions.IgnoreCase) && (!GroundedSummary.IsQuestion(p) || Regex.IsMatch(p.Text, @"schwanger|Schwangerschaft", RegexOptions.IgnoreCase))))
        {
            if (!ids.Contains(passage.Id)) issues.Add($"Relevante Originalangabe [{passage.Id}] noch nicht belegt: {GroundedSummary.SourceText(passage)} Den Inhalt einschließlich Antwortkontext, zeitlichem Status und Quelle knapp aufnehmen.");
            // The answer is taken to be the passage with the next Id from a different speaker, and
            // it is checked only when such a passage exists.
            if (GroundedSummary.IsQuestion(passage) && byId.TryGetValue(passage.Id + 1, out var answer) && answer.SpeakerContext != passage.SpeakerContext && !ids.Contains(answer.Id))
                issues.Add($"Antwort [{answer.Id}] auf die relevante Frage [{passage.Id}] fehlt als Quelle. Frage und Antwort gemeinsam auswerten, nichts aus der Frage allein bestätigen.");
        }
        if (Regex.IsMatch(transcript, @"(?:Wasser|Urin).{0,40}Stuhl.{0,20}halten", RegexOptions.IgnoreCase)
            && !Regex.IsMatch(report.ToDocumentText(), @"Kontinenz|kontinent|Inkontinenz|halten|Blasen.{0,30}kontrolle", RegexOptions.IgnoreCase))
            issues.Add("Die Angabe zum Halten von Wasser/Urin und Stuhl (Kontinenz) fehlt oder wurde zu normalem Abgang verändert. Den tatsächlich beantworteten Kontinenzstatus wiedergeben; daraus keine Aussage über normale Entleerung ableiten.");
        // Distinct keeps the first occurrence of each message in order. An empty array means no
        // rule fired.
        return issues.Distinct().ToArray();
    }

    /// <summary>
    /// Each Pattern is matched, with word boundaries, against a report section. Its Confirmation is
    /// matched against that section's sources and mostly uses unbounded stems, so forms such as
    /// "hohen Blutdruck" or "depressiv" still count as evidence.
    /// </summary>
    private static readonly (string Pattern, string Confirmation)[] Diagnoses =
    [
        (@"\b(?:Bluthochdruck|Hypertonie)\b", @"Bluthochdruck|Hypertoni|hoh\w*\s+Blutdruck"),
        (@"\bDiabetes\b", @"Diabetes|Zuckerkrank"),
        (@"\bHerzinsuffizienz\b", @"Herzinsuffizienz|Herzschwäche"),
        (@"\bAsthma\b", @"Asthma"),
        (@"\bCOPD\b", @"COPD|chronisch\w*\s+obstruktiv\w*\s+Lungen"),
        (@"\bLungenembolie\b", @"Lungenembolie"),
        (@"\b(?:Herzinfarkt|Myokardinfarkt|ACS)\b", @"Herzinfarkt|Myokardinfarkt|\bACS\b|akut\w*\s+Koronarsyndrom"),
        (@"\b(?:Schlaganfall|TIA)\b", @"Schlaganfall|\bTIA\b|transitorisch\w*\s+ischämisch"),
        (@"\bSepsis\b", @"Sepsis|Blutvergiftung"),
        (@"\bHypothyreose\b", @"Hypothyreose|Schilddrüsenunterfunktion"),
        (@"\bDepression\b", @"Depression|depressiv"),
        (@"\bPneumonie\b", @"Pneumonie|Lungenentzündung")
    ];
}
