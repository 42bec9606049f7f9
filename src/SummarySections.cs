/*
 * Turns a model's JSON answer into one element per fixed summary section, and moves some negative
 * urinary statements from the past-history text into the findings text. Read first peels off
 * wrapping: a JSON string holding JSON, a one-element array, or an object with one property named
 * like "summary". It then requires an object whose keys match ReportTemplates.SummaryKeys exactly
 * once each after normalisation. Every rejection throws InvalidDataException with a German message
 * that lists the missing and unexpected keys and the expected section shape.
 * MoveCurrentUrinaryFindings works on a ReportSections object and is independent of Read.
 */
namespace QUAVARIO;

using System.Text.Json;
using System.Text.RegularExpressions;

public static class SummarySections
{
    public static Dictionary<string, JsonElement> Read(JsonElement root)
    {
        // At most three unwrap steps are taken. For example, a string holding [{"summary":{...}}]
        // uses all three (parse, first element, property value), and any deeper wrapping then
        // fails the object check.
        for (var i = 0; i < 3; i++)
        {
            if (root.ValueKind == JsonValueKind.String)
            {
                using var document = JsonDocument.Parse(root.GetString()!);
                // Clone is needed because the parsed document is disposed when this block ends,
                // and an element that is not cloned would then be unusable.
                root = document.RootElement.Clone();
            }
            else if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() == 1)
            {
                root = root[0];
            }
            else if (root.ValueKind == JsonValueKind.Object &&
                     root.EnumerateObject().Count() == 1 &&
                     new[] { "summary", "zusammenfassung", "result", "auswertung" }
                         .Contains(root.EnumerateObject().First().Name.ToLowerInvariant()))
            {
                root = root.EnumerateObject().First().Value;
            }
            else
            {
                break;
            }
        }
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException(
                $"Die Auswertung muss ein JSON-Objekt mit allen vorgesehenen Abschnitten sein. Erhalten: {root.ValueKind}. Keine Liste mehrerer Ergebnisse oder einfachen Text liefern. Erforderliche Schlüssel: {string.Join(", ", ReportTemplates.SummaryKeys)}");
        // The name is lowercased before "ü" is replaced, so "Ü" is covered too. Both "Frühere
        // Krankheiten" and "FruehereKrankheiten" become "frueherekrankheiten".
        static string Normalize(string name) =>
            Regex.Replace(
                name.ToLowerInvariant().Replace("ü", "ue"), @"[\s_-]", "");
        // ToDictionary throws if two SummaryKeys normalise to the same text.
        var wanted = ReportTemplates.SummaryKeys.ToDictionary(Normalize, k => k);
        var sections = new Dictionary<string, JsonElement>();
        var unexpected = new List<string>();
        foreach (
            var property in root.EnumerateObject()
        )
        {
            // Unknown names are collected instead of thrown at once, so one error can list them
            // all. Two input names that normalise to the same key count as a duplicate section.
            if (!wanted.TryGetValue(Normalize(property.Name), out var key))
                unexpected.Add(property.Name);
            else if (!sections.TryAdd(key, property.Value))
                throw new InvalidDataException($"Doppelter Abschnitt: {key}");
        }
        var missing = ReportTemplates
            .SummaryKeys.Except(sections.Keys)
            .ToArray();
        if (missing.Length > 0 || unexpected.Count > 0)
        {
            throw new InvalidDataException(
                $"Abschnittsformat korrigieren. Fehlend: {string.Join(", ", missing)}. Unerwartet: {string.Join(", ", unexpected)}. Erforderliche Schlüssel: {string.Join(", ", ReportTemplates.SummaryKeys)}. Jeden Abschnitt als {{\"text\":\"...\",\"evidenceIds\":[...]}} liefern. Auch leere Abschnitte mit text leer und evidenceIds [] ausgeben. Keine Inhalte auslassen oder Quellen erfinden."
            );
        }
        return sections;
    }

    /// <summary>
    /// A phrase is matched only at the start of the text or after sentence punctuation and
    /// whitespace, and it must be followed by whitespace or the end. "Diabetes. Keine Dysurie."
    /// leaves "Diabetes." as history, and Befund gains "Patientenangabe: Keine Dysurie.".
    /// </summary>
    public static void MoveCurrentUrinaryFindings(ReportSections report)
    {
        var moved = new List<string>();
        report.FruehereKrankheiten = Regex.Replace(
            report.FruehereKrankheiten,
            @"(?:^|(?<=[.!?])\s+)(?<finding>(?:Keine Schmerzen beim Wasserlassen|Kein auffälliger Urin|Keine Dysurie)[.!]?)(?=\s|$)",
            match =>
            {
                moved.Add(match.Groups["finding"].Value);
                return " ";
            },
            RegexOptions.IgnoreCase
        ).Trim();
        if (moved.Count == 0)
            return;
        report.Befund = (
            report.Befund + "\nPatientenangabe: " + string.Join(" ", moved)
        ).Trim();
        // The history's evidence ids are merged into Befund, without duplicates and in ascending
        // order, because the moved text came from those passages.
        report.EvidenceIds["Befund"] = report
            .EvidenceIds.GetValueOrDefault("Befund", [])
            .Concat(report.EvidenceIds.GetValueOrDefault("FruehereKrankheiten", []))
            .Distinct()
            .Order()
            .ToArray();
        // The history keeps its ids unless nothing of its text is left.
        if (report.FruehereKrankheiten.Length == 0)
            report.EvidenceIds["FruehereKrankheiten"] = [];
    }
}
