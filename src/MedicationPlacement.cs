/*
 * Flags drugs that a report's history sections mention but that the passages only newly prescribe,
 * and yields a German instruction to move each one into the therapy section. IsNewPrescription
 * treats a passage as prescribing when it has German prescribing or start phrasing, or a line
 * beginning with "Therapie:". Check joins four history sections into one text and keeps the
 * prescribing passage sources. It then tests each candidate name, drawn from the vocabulary and
 * from the prescriptions themselves, against both texts.
 */
using System.Text.RegularExpressions;

namespace QUAVARIO {
public static class MedicationPlacement {
    public static bool IsNewPrescription(string text) => Regex.IsMatch(text,
        @"\b(?:ich\s+(?:verordne|verschreibe|empfehle)|wir\s+(?:verordnen|verschreiben|beginnen)|Sie\s+(?:bekommen|erhalten)\s+(?:jetzt|ab\s+heute)|nehmen\s+Sie\s+(?:jetzt|ab\s+(?:heute|morgen|jetzt))|neu\s+(?:verordnet|angesetzt)|ab\s+(?:heute|morgen|jetzt))\b|^\s*Therapie\s*:",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static IEnumerable<string> Check(IReadOnlyCollection<ReportPassage> passages, ReportSections report) {
        var history = string.Join("\n", report.Kontaktgrund, report.FruehereKrankheiten, report.Medikamente, report.AktuellerZustand);
        var sources = passages.Select(GroundedSummary.SourceText).ToArray();
        var prescriptions = sources.Where(IsNewPrescription).ToArray();
        // No prescribing passage or a blank history means there is nothing to misplace, so no
        // warnings are produced.
        if (prescriptions.Length == 0 || string.IsNullOrWhiteSpace(history)) yield break;
        // Picks capitalised words of at least four letters followed by a dose, e.g. "Ramipril 5
        // mg" yields "Ramipril", so drugs outside the vocabulary are also checked.
        var prescribedNames = prescriptions.SelectMany(s => Regex.Matches(s, @"\b(?<name>[\p{Lu}][\p{L}-]{3,})\s+\d+(?:[,.]\d+)?(?:\s*(?:mg|µg|ml|Milligramm))?\b").Select(m => m.Groups["name"].Value));
        var names = MedicationVocabulary.Entries.Select(e => e.Name).Concat(prescribedNames).Where(n => n.Length >= 4).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names) {
            // Letter/digit lookarounds instead of \b make the name match only as a whole word even
            // with hyphens, so "Ramipril" does not match inside "Ramiprilum".
            var pattern = @"(?<![\p{L}\p{N}])" + Regex.Escape(name) + @"(?![\p{L}\p{N}])";
            bool Has(string text) => Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // A name is considered only if it occurs in the history and in at least one
            // prescribing passage.
            if (!Has(history) || !prescriptions.Any(Has)) continue;
            var allPassageSources = sources.Where(Has).ToArray();
            // Skips the name when any passage mentioning it is no prescription or hints at prior
            // intake ("bisher", "seit ..."); only a name seen in pure prescriptions is reported.
            if (allPassageSources.Any(s => !IsNewPrescription(s) || Regex.IsMatch(s,
                    @"\bbisher\b|\bbereits\b|\bfrüher\b|\bnehme\b|eingenommen|seit\s+\w+", RegexOptions.IgnoreCase))) continue;
            yield return $"Das nur neu verordnete Medikament '{name}' gehört ausschließlich in Therapie. Aus allen Anamneseabschnitten entfernen; Verordnung samt Dosis, Dauer und Bedingungen in Therapie erhalten. Keine bestehende Einnahme erfinden.";
        }
    }
}}
