/*
 * Reads dosing schedules such as "1-0-1" from source text per drug and strength, and checks or
 * rewrites generated output against them. Allowed is the core. It takes each matching drug mention
 * up to the sentence end or the next drug, and collects dash schedules and time-of-day wording. In
 * therapy mode it also reads frequency phrases as "1-1-1" or "1-0-1". IsSupported,
 * FormatTherapySchedules and PromptHints build on Allowed. CheckUnits and RemoveUnstatedUnits
 * compare the units of the same drug and strength between source and output.
 */
using System.Text.RegularExpressions;

namespace QUAVARIO {
public static class MedicationSchedule {
    /// <summary>
    /// Three or four numbers joined by dashes, e.g. "1-0-1" or "0,5 – 0 – 1 – 0"; the lookarounds
    /// stop a match from starting or ending inside a longer run of digits and dashes.
    /// </summary>
    public const string Pattern = @"(?<![\d-])\d{1,2}(?:[,.]\d+)?(?:\s*[-–]\s*\d{1,2}(?:[,.]\d+)?){2,3}(?![\d-])";
    /// <summary>
    /// Words excluded as drug names, so that "morgens 1" is not read as drug "morgens" with
    /// strength 1.
    /// </summary>
    const string NonDrugWords = @"morgens|mittags|abends|nachts|nacht|morgen|jeweils|je|tabletten?|täglich|dreimal|zweimal|einmal|mal|nehme|nehmen|nimmt";
    /// <summary>
    /// Captures drug, numeric strength and an optional unit, e.g. "Metformin 500 mg" gives
    /// Metformin/500/mg; the unit must follow on the same line, because only spaces or tabs may
    /// precede it.
    /// </summary>
    const string DrugPattern = @"\b(?!(?:" + NonDrugWords + @")\b)(?<drug>[A-Za-zÄÖÜäöüß][A-Za-zÄÖÜäöüß-]{2,})\s+(?<strength>\d+(?:[,.]\d+)?)(?:[ \t]*(?<unit>mg|Milligramm|µg|Mikrogramm|g|Gramm))?\b";
    public const string ThreeDailyPattern = @"\b(?:3\s*(?:mal|x|×)|dreimal|drei\s+mal)\s+(?:täglich|am\s+Tag|pro\s+Tag)\b";
    /// <summary>
    /// The lookahead rejects "2 x 1,5" and "2 x 1/2", so only whole single tablets count as the
    /// twice-one form.
    /// </summary>
    public const string TwiceOnePattern = @"\b(?:zweimal|2\s*(?:mal|x|×)|zwei\s+mal)\s+(?:je(?:weils)?\s+)?(?:eine?|1)\b(?![.,/]\d)(?:\s+Tablette)?\b";

    /// <summary>
    /// Replaces a spelled-out word after a drug name with DocumentNumbers.NormalizeNumberWords of
    /// it, when a unit, time-of-day word, punctuation or end follows, before DrugPattern, which
    /// needs a numeric strength, is applied; a NonDrugWords first word is left untouched.
    /// </summary>
    static string NormalizeStrengths(string source) => Regex.Replace(source,
        @"\b(?<drug>[\p{L}][\p{L}-]{2,})\s+(?<number>[\p{L}]+)(?=\s+(?:mg|Milligramm|µg|Mikrogramm|g|Gramm|morgens|mittags|abends)\b|\s*[,.;\r\n]|\s*$)",
        m => Regex.IsMatch(m.Groups["drug"].Value, @"^(?:" + NonDrugWords + @")$", RegexOptions.IgnoreCase)
            ? m.Value : m.Groups["drug"].Value + " " + DocumentNumbers.NormalizeNumberWords(m.Groups["number"].Value), RegexOptions.IgnoreCase);

    /// <summary>
    /// Puts schedules into one comparable form: en dash to hyphen, dots to commas, whitespace
    /// removed, so "1 – 0 – 1.5" becomes "1-0-1,5".
    /// </summary>
    public static string Normalize(string value) => Regex.Replace(value.Replace('–', '-').Replace('.', ','), @"\s+", "");

    public static string[] Allowed(string source, string drug, string? strength = null, bool therapy = false) {
        source = NormalizeStrengths(source);
        var schedules = new List<string>();
        foreach (Match medication in Regex.Matches(source, DrugPattern, RegexOptions.IgnoreCase)) {
            if (!medication.Groups["drug"].Value.Equals(drug, StringComparison.OrdinalIgnoreCase) ||
                strength is not null && DocumentNumbers.Normalize(medication.Groups["strength"].Value) != DocumentNumbers.Normalize(strength)) continue;
            // A sentence ends at a semicolon, a line break or a period not followed by a digit, so
            // "2.5 mg" does not cut the segment.
            var remainder = source[medication.Index..];
            var sentenceEnd = Regex.Match(remainder, @"[;\r\n]|\.(?!\d)");
            if (sentenceEnd.Success) remainder = remainder[..sentenceEnd.Index];
            // A break can fall inside the match itself, because \s+ between drug and strength
            // spans line breaks, e.g. "Ramipril\n5"; such mentions are skipped.
            if (remainder.Length < medication.Length) continue;
            var nextMedication = Regex.Match(remainder[medication.Length..], DrugPattern, RegexOptions.IgnoreCase);
            // Cuts the segment before the next drug so that drug's schedule is not credited to
            // this one.
            if (nextMedication.Success) remainder = remainder[..(medication.Length + nextMedication.Index)];
            schedules.AddRange(Regex.Matches(remainder, Pattern).Select(m => Normalize(m.Value)));
            var parsedTimes = FromTimes(remainder[medication.Length..]);
            if (parsedTimes.Length > 0) schedules.Add(parsedTimes);
            // Frequency phrases only count in therapy mode; SupportsTwiceOne and
            // SupportsThreeDaily exclude each other, so at most one is added.
            if (therapy && SupportsThreeDaily(remainder[medication.Length..])) schedules.Add("1-1-1");
            if (therapy && SupportsTwiceOne(remainder[medication.Length..])) schedules.Add("1-0-1");
        }
        // Duplicates across several mentions of the same drug are dropped, keeping first-found
        // order.
        return schedules.Distinct().ToArray();
    }

    /// <summary>
    /// Reuses the exclusion rules of SupportsThreeDaily by swapping the phrase for "3 mal täglich":
    /// "zweimal eine Tablette" passes, while "zweimal eine Tablette abends" fails on "abends".
    /// </summary>
    static bool SupportsTwiceOne(string text) => !Regex.IsMatch(text, ThreeDailyPattern, RegexOptions.IgnoreCase) &&
        Regex.IsMatch(text, TwiceOnePattern, RegexOptions.IgnoreCase) &&
        SupportsThreeDaily(Regex.Replace(text, TwiceOnePattern, "3 mal täglich", RegexOptions.IgnoreCase));

    /// <summary>
    /// Accepts a bare three-daily phrase only, e.g. "3x täglich"; any dash schedule, twice-one
    /// phrase, liquid unit, negation, alternative, fraction, as-needed or maximum wording, time of
    /// day, "je" or tablet count such as "2 Tabletten" rejects it.
    /// </summary>
    static bool SupportsThreeDaily(string text) =>
        Regex.IsMatch(text, ThreeDailyPattern, RegexOptions.IgnoreCase) && !Regex.IsMatch(text, Pattern) &&
        !Regex.IsMatch(text, TwiceOnePattern, RegexOptions.IgnoreCase) &&
        !Regex.IsMatch(text, @"\b(?:ml|Milliliter|Tropfen|Hübe|Hub|Einheiten|nicht|kein\w*|auslassen|abwechselnd|oder|halbe\w*|viertel\w*|bei\s+Bedarf|bis\s+zu|maximal|morgens|mittags|abends|nachts|jeweils|je)\b|\b(?:\d+|zwei|drei|vier)\s*(?:Tabletten?|Kapseln?)\b",
            RegexOptions.IgnoreCase);

    /// <summary>
    /// Walks the output drug mentions from last to first, so splicing text in later parts leaves
    /// earlier match indices valid. A frequency phrase is replaced by "(1-0-1)" or "(1-1-1)" only
    /// when Allowed confirms that schedule for the same drug and strength; "Ibuprofen 400 mg 3x
    /// täglich" becomes "Ibuprofen 400 mg (1-1-1)".
    /// </summary>
    public static string FormatTherapySchedules(string source, string output) {
        var meds = Regex.Matches(output, DrugPattern, RegexOptions.IgnoreCase);
        for (var i = meds.Count - 1; i >= 0; i--) {
            var med = meds[i];
            var start = med.Index + med.Length;
            var end = i + 1 < meds.Count ? meds[i + 1].Index : output.Length;
            var remainder = output[start..end];
            var sentenceEnd = Regex.Match(remainder, @"[;\r\n]|\.(?!\d)");
            if (sentenceEnd.Success) remainder = remainder[..sentenceEnd.Index];
            var schedule = SupportsTwiceOne(remainder) ? "1-0-1" :
                SupportsThreeDaily(remainder) ? "1-1-1" : "";
            if (schedule.Length == 0 || !Allowed(source, med.Groups["drug"].Value, med.Groups["strength"].Value, true).Contains(schedule)) continue;
            var format = schedule == "1-0-1" ? TwiceOnePattern : ThreeDailyPattern;
            var replacement = Regex.Replace(remainder, format, $"({schedule})", RegexOptions.IgnoreCase);
            // Only the sentence part is replaced; text after the sentence end is kept as it was.
            output = output[..start] + replacement + output[(start + remainder.Length)..];
        }
        return output;
    }

    /// <summary>
    /// Turns time-of-day wording into a schedule: "morgens 1 abends 2" gives slots 1,0,2,0 and
    /// returns "1-0-2". Liquids, negations, alternatives or fractions other than halves return "",
    /// meaning no schedule.
    /// </summary>
    static string FromTimes(string text) {
        if (Regex.IsMatch(text, @"\b(?:ml|Milliliter|Tropfen|Hübe|Hub|Einheiten|nicht|kein\w*|auslassen|abwechselnd|oder|viertel\w*|anderthalb|eineinhalb)\b", RegexOptions.IgnoreCase)) return "";
        text = text.ToLowerInvariant();
        // "morgen" alone is not a time word for the match below, so "morgen, mittags" is rewritten
        // to "morgens, mittags".
        if (Regex.IsMatch(text, @"\bmorgen\s*[,]?\s*(?:und\s+)?mittags\b"))
            text = Regex.Replace(text, @"\bmorgen\b", "morgens");
        const string number = @"(?<q>\d+(?:[,.]\d+)?|eine?\s+halbe|halbe|eine?|null|zwei|drei|vier|fünf|sechs|sieben|acht|neun|zehn)\s*(?:tabletten?)?";
        var names = Regex.Matches(text, @"\b(morgens|mittags|abends|zur\s+nacht)\b");
        if (names.Count == 0) return "";
        var slots = new[] { "0", "0", "0", "0" };
        var seen = new HashSet<int>();
        for (var i = 0; i < names.Count; i++) {
            var name = names[i];
            var slot = name.Value.StartsWith("morgen") ? 0 : name.Value == "mittags" ? 1 : name.Value == "abends" ? 2 : 3;
            // A time of day named twice is ambiguous, so no schedule is returned.
            if (!seen.Add(slot)) return "";
            var next = text[(name.Index + name.Length)..(i + 1 < names.Count ? names[i + 1].Index : text.Length)];
            // The text between the previous time word and this one, used to find a quantity
            // written before the time word.
            var previous = text[..name.Index][(i > 0 ? names[i - 1].Index + names[i - 1].Length : 0)..];
            var before = Regex.Match(next, @"^\s*(?:je(?:weils)?\s+)?" + number + @"\b");
            if (!before.Success) before = Regex.Match(previous, number + @"\s*(?:je(?:weils)?\s+)?$");
            var quantity = before.Success ? before.Groups["q"].Value : "1";
            var sharedQuantity = Regex.Match(text, @"\bje(?:weils)?\s+" + number + @"\b");
            if (!sharedQuantity.Success) sharedQuantity = Regex.Match(text[..names[0].Index], number + @"\s*$");
            // A "je"/"jeweils" quantity, or a quantity just before the first time word, fills
            // slots that have no quantity of their own; otherwise the default is one tablet.
            if (!before.Success && sharedQuantity.Success) quantity = sharedQuantity.Groups["q"].Value;
            // Words become digits, any "halbe" becomes "0,5", and dots become commas to match the
            // Normalize form.
            slots[slot] = quantity.Contains("halbe") ? "0,5" : quantity switch {
                "ein" or "eine" => "1", "null" => "0", "zwei" => "2", "drei" => "3", "vier" => "4", "fünf" => "5",
                "sechs" => "6", "sieben" => "7", "acht" => "8", "neun" => "9", "zehn" => "10",
                _ => quantity.Replace('.', ',')
            };
        }
        // The night slot is emitted only when "zur Nacht" occurred, so most schedules have three
        // parts.
        return string.Join("-", slots.Take(seen.Contains(3) ? 4 : 3));
    }

    /// <summary>
    /// Attributes the schedule match to the last drug mention before it in the output; without one
    /// it is unsupported.
    /// </summary>
    public static bool IsSupported(string source, string output, Match schedule, bool therapy = false) {
        var medications = Regex.Matches(output[..schedule.Index], DrugPattern, RegexOptions.IgnoreCase);
        if (medications.Count == 0) return false;
        var medication = medications[^1];
        return Allowed(source, medication.Groups["drug"].Value, medication.Groups["strength"].Value, therapy).Contains(Normalize(schedule.Value));
    }

    /// <summary>
    /// Lists every source drug with each allowed schedule in non-therapy mode and for any strength,
    /// e.g. "Ramipril (1-0-1); Metformin (1-0-0)".
    /// </summary>
    public static string PromptHints(string source) {
        source = NormalizeStrengths(source);
        var names = Regex.Matches(source, DrugPattern, RegexOptions.IgnoreCase).Select(m => m.Groups["drug"].Value).Distinct(StringComparer.OrdinalIgnoreCase);
        return string.Join("; ", names.SelectMany(n => Allowed(source, n).Select(s => $"{n} ({s})")));
    }

    /// <summary>
    /// For each output drug and strength, collects the canonical units of matching source mentions,
    /// with "" for none. It flags the mention when the output unit is not among them: source
    /// "Ramipril 5 mg" with output "Ramipril 5" warns. Drugs with no source match are never
    /// flagged.
    /// </summary>
    public static IEnumerable<string> CheckUnits(string source, string output) {
        source = NormalizeStrengths(source);
        var original = Regex.Matches(source, DrugPattern, RegexOptions.IgnoreCase);
        foreach (Match med in Regex.Matches(output, DrugPattern, RegexOptions.IgnoreCase)) {
            var units = original.Where(m => m.Groups["drug"].Value.Equals(med.Groups["drug"].Value, StringComparison.OrdinalIgnoreCase) &&
                    DocumentNumbers.Normalize(m.Groups["strength"].Value) == DocumentNumbers.Normalize(med.Groups["strength"].Value))
                .Select(m => Canonical(m.Groups["unit"].Value)).Distinct().ToArray();
            if (units.Length > 0 && !units.Contains(Canonical(med.Groups["unit"].Value)))
                yield return $"Einheit bei {med.Groups["drug"].Value} {med.Groups["strength"].Value} verändert oder ausgelassen. Genannte Einheit erhalten; fehlende Einheit nicht ergänzen.";
        }
    }

    /// <summary>
    /// Drops an output unit when source mentions of the same drug and strength exist and none of
    /// them has a unit. Source "Ramipril 5" turns "Ramipril 5 mg" into "Ramipril 5"; the unit ends
    /// the match, so TrimEnd removes only the leftover space.
    /// </summary>
    public static string RemoveUnstatedUnits(string source, string output) {
        var original = Regex.Matches(NormalizeStrengths(source), DrugPattern, RegexOptions.IgnoreCase);
        return Regex.Replace(output, DrugPattern, med => {
            var unit = med.Groups["unit"];
            if (unit.Length == 0) return med.Value;
            var matching = original.Where(m => m.Groups["drug"].Value.Equals(med.Groups["drug"].Value, StringComparison.OrdinalIgnoreCase) &&
                DocumentNumbers.Normalize(m.Groups["strength"].Value) == DocumentNumbers.Normalize(med.Groups["strength"].Value)).ToArray();
            if (matching.Length == 0 || matching.Any(m => m.Groups["unit"].Length > 0)) return med.Value;
            return med.Value.Remove(unit.Index - med.Index, unit.Length).TrimEnd();
        }, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Lowercases and maps spelled-out units to symbols, so "Milligramm" and "mg" compare equal; an
    /// empty unit stays empty.
    /// </summary>
    internal static string Canonical(string s) => s.ToLowerInvariant() switch {
        "milligramm" => "mg", "mikrogramm" => "µg", "gramm" => "g", var unit => unit
    };
}}
