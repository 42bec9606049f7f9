/*
 * Loads a medication name list from an embedded JSON resource on first use and validates
 * user-chosen names against it. The list is deserialised once, through Lazy, when Entries is first
 * read; a missing resource or a null result throws InvalidDataException. Parse splits the user's
 * text into trimmed names without case-insensitive duplicates. BuildPrompt requires every name to
 * be in the list and caps the joined result.
 */
using System.Reflection;
using System.Text.Json;

namespace QUAVARIO {
public static class MedicationVocabulary {
    /// <summary>
    /// Counted in UTF-8 bytes, so each umlaut uses two of the 200.
    /// </summary>
    public const int MaxPromptBytes = 200;
    public const string Defaults = "Ramipril, Metformin, Amlodipin, Candesartan, Ibuprofen, Paracetamol, Pantoprazol, Bisoprolol, Atorvastatin, Salbutamol, Amoxicillin, Torasemid, Levothyroxin";
    static readonly Lazy<MedicationName[]> entries = new(() => {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("QUAVARIO.Data.medications.json")
            ?? throw new InvalidDataException("Die Medikamenten-Wortliste fehlt.");
        return JsonSerializer.Deserialize<MedicationName[]>(stream)
            ?? throw new InvalidDataException("Die Medikamenten-Wortliste ist leer.");
    });
    public static IReadOnlyList<MedicationName> Entries => entries.Value;

    /// <summary>
    /// Splits on commas, semicolons and line breaks; "Ramipril; ramipril,,Metformin" gives
    /// "Ramipril" and "Metformin".
    /// </summary>
    public static string[] Parse(string text) => text.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public static string BuildPrompt(string text) {
        var known = Entries.Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var selected = Parse(text);
        // The check ignores case, so "ramipril" is accepted, and it is returned as typed.
        if (selected.Any(n => !known.Contains(n))) throw new InvalidDataException("Bitte Medikamentennamen aus der Wortliste auswählen.");
        var prompt = string.Join(", ", selected);
        if (System.Text.Encoding.UTF8.GetByteCount(prompt) > MaxPromptBytes)
            throw new InvalidDataException("Die Medikamentenauswahl ist zu lang. Bitte nur die für die Erkennung benötigten Namen auswählen.");
        return prompt;
    }
}}
