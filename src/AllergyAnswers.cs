using System.Text.RegularExpressions;

namespace QUAVARIO;

/// <summary>Die Regel erfasst ausschließlich die eng gekapselte Standardfrage „Sind Sie allergisch gegen Antibiotika?“
/// mit einfacher Verneinung; mehrdeutige Formulierungen bleiben als Ungewissheit erhalten.</summary>
public static class AllergyAnswers
{
    /// <summary>
    /// Only the whole trimmed passage is matched, so a question embedded in a longer sentence is
    /// not recognised; both spellings "Antibiotika" and "Antibotika" are accepted.
    /// </summary>
    static readonly Regex Question = new(
        @"^(?:Sind\s+Sie\s+allergisch|Haben\s+Sie\s+(?:eine\s+)?Allergien?)\s+(?:auf|gegen)\s+Anti(?:biotika|botika)\s*[?.]?$",
        RegexOptions.IgnoreCase);
    static readonly Regex Negative = new(@"^Nein[.!]?$", RegexOptions.IgnoreCase);
    static readonly Regex Qualification = new(@"^\s*(?:Aber|Außer|Doch|Allerdings)\b", RegexOptions.IgnoreCase);
    static readonly Regex Antibiotic = new(@"allerg\w*.{0,60}Anti(?:biotika|botika)|Anti(?:biotika|botika).{0,60}allerg", RegexOptions.IgnoreCase);

    /// <summary>Hebt nur eine aufeinanderfolgende, eindeutige Verneinung hervor; sonst bleibt der Befund unverändert.</summary>
    public static void PreserveExplicitDenial(IReadOnlyList<ReportPassage> passages, ReportSections report)
    {
        // Eine nachfolgende Wiederholung derselben Frage ist keine zweite Verneinung.
        var question = -1;
        // The loop keeps the last matching passage, so only the answer to the final repetition of
        // the question is evaluated.
        for (var i = 0; i < passages.Count; i++)
            if (Question.IsMatch(GroundedSummary.SourceText(passages[i]).Trim()))
                question = i;
        // The denial must be the very next passage and consist of nothing but "Nein" with optional
        // punctuation; any other answer leaves the report untouched.
        if (question < 0 || question + 1 >= passages.Count || !Negative.IsMatch(GroundedSummary.SourceText(passages[question + 1]).Trim()))
            return;
        // A following passage opening with "Aber", "Außer", "Doch" or "Allerdings" qualifies the
        // denial, so nothing is changed.
        if (question + 2 < passages.Count && Qualification.IsMatch(GroundedSummary.SourceText(passages[question + 2])))
            return;
        // Any passage other than the question or one of its repetitions that mentions allergy and
        // antibiotics within 60 characters of each other counts as conflicting evidence and blocks
        // the change.
        if (passages.Where(p => !Question.IsMatch(GroundedSummary.SourceText(p).Trim())).Any(p => Antibiotic.IsMatch(GroundedSummary.SourceText(p))))
            return;

        // An existing text is only rewritten where it states that there is no information on
        // antibiotic allergy; any other wording stays as it is.
        var original = report.Allergien;
        report.Allergien = string.IsNullOrWhiteSpace(original)
            ? "Allergie gegen Antibiotika verneint."
            : Regex.Replace(original, @"\bKeine\s+(?:Angabe|Angaben)\s+zu\s+Allergien?\s+(?:auf|gegen)\s+Anti(?:biotika|botika)\s*\.?",
                "Allergie gegen Antibiotika verneint.", RegexOptions.IgnoreCase);
        // Evidence is added only when the text actually changed; the question and answer ids are
        // merged without duplicates and kept sorted.
        if (original != report.Allergien)
            report.EvidenceIds["Allergien"] = report.EvidenceIds.GetValueOrDefault("Allergien", []).Concat([passages[question].Id, passages[question + 1].Id])
                .Distinct().Order().ToArray();
    }
}
