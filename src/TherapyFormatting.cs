/*
 * Appends the package size " N1" after medication mentions in a therapy text when the source text
 * names the same medication with a package marker and the therapy mention has none. Candidate
 * names come from MedicationVocabulary: they must be longer than two characters, appear in the
 * therapy, and are sorted longest first. Mentions are handled from last to first, so each
 * insertion into result happens after every position still to be handled. A mention is skipped if
 * a negation word appears in its clause before it or in its own scope. It is also skipped if that
 * scope already holds a package marker.
 */
namespace QUAVARIO;

using System.Text.RegularExpressions;

public static class TherapyFormatting
{
    /// <summary>
    /// Counts as a package marker: N1, N2 or N3, a count of "Stück"/"Stk", or the word Packung or
    /// Packungsgröße.
    /// </summary>
    const string Package =
        @"\bN\s*[123]\b|\b\d+\s*(?:Stück|Stk\.?)\b|\b(?:Packung|Packungsgröße|Packungsgröße:)\b";

    public static string AddDefaultPackages(string source, string therapy)
    {
        var names = MedicationVocabulary
            .Entries.Select(e => e.Name)
            .Where(n =>
                n.Length > 2
                && therapy.Contains(n, StringComparison.OrdinalIgnoreCase)
            )
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(n => n.Length)
            .ToArray();
        if (names.Length == 0)
            return therapy;
        // The lookarounds reject a match that touches a letter or digit on either side, so a name
        // inside a longer word is not a mention, even though the Contains filter accepted it.
        // Because of the length order, a longer name wins over a shorter name that is its prefix.
        var medication =
            @"(?<![\p{L}\d])(?:"
            + string.Join("|", names.Select(Regex.Escape))
            + @")(?![\p{L}\d])";
        var mentions = Regex.Matches(
            therapy,
            medication,
            RegexOptions.IgnoreCase
        );
        var result = therapy;
        // Positions come from the unchanged therapy text. Inserting from the end backwards keeps
        // them valid in result.
        for (var index = mentions.Count - 1; index >= 0; index--)
        {
            var mention = mentions[index];
            var end =
                index + 1 < mentions.Count
                    ? mentions[index + 1].Index
                    : therapy.Length;
            var itemScope = ClinicalContext(
                therapy,
                mention,
                end
            );
            // The clause is taken from the last '.' or ';' before the mention. If there is none,
            // LastIndexOf gives -1 and the clause starts at 0.
            var sentenceStart = Math.Max(
                therapy.LastIndexOf('.', Math.Max(0, mention.Index - 1)),
                therapy.LastIndexOf(';', Math.Max(0, mention.Index - 1))
            );
            var before = therapy[(sentenceStart + 1)..mention.Index];
            if (
                Regex.IsMatch(
                    before + " " + itemScope,
                    @"\b(?:kein\w*|nicht|abgesetzt|absetzen|vermeiden|abgelehnt)\b",
                    RegexOptions.IgnoreCase
                )
                || Regex.IsMatch(
                    itemScope,
                    Package,
                    RegexOptions.IgnoreCase
                )
            )
                continue;
            // A mention qualifies only if some source mention with the same text, compared
            // case-insensitively, has a package marker in its own scope. That scope ends at the
            // next source mention or at a clause stop.
            var originals = Regex.Matches(
                source,
                medication,
                RegexOptions.IgnoreCase
            );
            var hasStructuredPackage = originals
                .Select((m, index) => new { m, index })
                .Any(x =>
                    x.m.Value.Equals(
                        mention.Value,
                        StringComparison.OrdinalIgnoreCase
                    )
                    && Regex.IsMatch(
                        ClinicalContext(
                            source,
                            x.m,
                            x.index + 1 < originals.Count
                                ? originals[x.index + 1].Index
                                : source.Length
                        ),
                        Package,
                        RegexOptions.IgnoreCase
                    )
                );
            if (!hasStructuredPackage)
                continue;
            // A dose that follows directly is stepped over, so "X 400 mg täglich" becomes "X 400
            // mg N1 täglich".
            var dose = Regex.Match(
                therapy[(mention.Index + mention.Length)..],
                @"^\s+\d+(?:[,.]\d+)?(?:\s*(?:mg|µg|g|Milligramm|Mikrogramm|Gramm)\b)?",
                RegexOptions.IgnoreCase
            );
            result = result.Insert(
                mention.Index + mention.Length + dose.Length,
                " N1"
            );
        }
        return result;
    }

    /// <summary>
    /// Cuts the text from the mention to end at the first semicolon, line break or period that is
    /// not followed by a digit. The decimal point in "X 2.5 mg. Y" therefore survives, and the
    /// result is "X 2.5 mg".
    /// </summary>
    internal static string ClinicalContext(string text, Match mention, int end)
    {
        var scope = text[mention.Index..end];
        var stop = Regex.Match(scope, @"[;\r\n]|\.(?!\d)");
        return stop.Success ? scope[..stop.Index] : scope;
    }
}
