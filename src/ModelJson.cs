/*
 * Turns a model reply into a JsonDocument after removing at most one leading label and one
 * surrounding code fence. A label such as "Ergebnis:" or "Hier ist das JSON-Objekt:" is stripped
 * only when a brace or fence follows the colon. A fence must open with ``` or ```json on its own
 * line and close with a bare ``` line. Any parse failure is rethrown with a fixed German message.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QUAVARIO;

/// <summary>Small local model outputs commonly prepend a label, restate the JSON answer,
/// or wrap it in a Markdown fence. Clean only that transport layer; never alter the result.</summary>
internal static class ModelJson {
    public static JsonDocument Parse(string content) {
        var value = content.Trim();
        value = Regex.Replace(
            value,
            @"\A(?:Ergebnis|Auswertung|Zusammenfassung|JSON|Hier ist (?:das|die) (?:Ergebnis|Auswertung|Zusammenfassung|JSON(?:-Objekt)?)|Es folgt (?:das|die) (?:Ergebnis|Auswertung|Zusammenfassung|JSON(?:-Objekt)?))\s*:\s*(?=\{|```)",
            "",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Trim();
        if (value.StartsWith("```", StringComparison.Ordinal)) {
            var first = value.IndexOf('\n');
            var last = value.LastIndexOf('\n');
            // Fewer than two line breaks leave no separate body and closing line to take apart.
            if (first < 0 || last <= first) throw new JsonException("Unvollständiger JSON-Codeblock.");
            var fence = value[..first].TrimEnd();
            var tail = value[(last + 1)..].Trim();
            if ((fence != "```" && !fence.Equals("```json", StringComparison.OrdinalIgnoreCase)) || tail != "```")
                throw new JsonException("Erwartet wird ein einzelner vollständiger JSON-Codeblock.");
            // Keeps only the lines between the opening and closing fence, without the final line
            // break.
            value = value[(first + 1)..last];
        }
        try { return JsonDocument.Parse(value); }
        catch (JsonException) {
            // The replacement message carries no details of the original exception.
            throw new JsonException("Die KI hat keine gültige strukturierte Auswertung geliefert. Erwartet wird genau ein vollständiges JSON-Objekt ohne Einleitung oder Erläuterung. Die Antwort anhand des Originals vollständig im geforderten JSON-Schema neu erstellen.");
        }
    }
}
