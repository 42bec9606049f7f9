using System.Text.RegularExpressions;

namespace QUAVARIO;

/// <summary>
/// Number handling for the report checks: numbers in a text are compared in one canonical form,
/// and spoken German number words count as the digits they stand for.
/// </summary>
public static class DocumentNumbers
{
    static readonly string[] Ones = ["null", "eins", "zwei", "drei", "vier", "fünf", "sechs", "sieben", "acht", "neun", "zehn",
        "elf", "zwölf", "dreizehn", "vierzehn", "fünfzehn", "sechzehn", "siebzehn", "achtzehn", "neunzehn"];
    static readonly string[] Tens = ["zwanzig", "dreißig", "vierzig", "fünfzig", "sechzig", "siebzig", "achtzig", "neunzig"];
    static readonly Dictionary<string, int> BelowHundred = BuildBelowHundred();

    static Dictionary<string, int> BuildBelowHundred()
    {
        var words = Ones.Select((word, value) => (word, value)).ToDictionary(x => x.word, x => x.value);
        for (var t = 0; t < Tens.Length; t++)
        {
            words[Tens[t]] = 20 + 10 * t;
            for (var u = 1; u < 10; u++) words[(u == 1 ? "ein" : Ones[u]) + "und" + Tens[t]] = 20 + 10 * t + u;
        }
        return words;
    }

    /// <summary>
    /// "fünf" gives "5", "zweihundertfünfzig" gives "250"; any other word, including the article
    /// "ein"/"eine", comes back unchanged.
    /// </summary>
    public static string NormalizeNumberWords(string word)
    {
        var m = Regex.Match(word.ToLowerInvariant(), @"^(?:(?<k>\p{L}*?)tausend)?(?:(?<h>\p{L}*?)hundert)?(?:und)?(?<r>\p{L}*)$");
        if (!m.Success || !m.Groups["k"].Success && !m.Groups["h"].Success && m.Groups["r"].Length == 0) return word;
        // "ein" counts only as a multiplier ("einhundert"), never on its own.
        int? Part(Group g, bool multiplier) => !g.Success ? 0 : g.Length == 0 ? (multiplier ? 1 : 0)
            : multiplier && g.Value == "ein" ? 1 : BelowHundred.TryGetValue(g.Value, out var v) ? v : null;
        var (k, h, r) = (Part(m.Groups["k"], true), Part(m.Groups["h"], true), Part(m.Groups["r"], false));
        return k is null || h is null || r is null ? word : (k * 1000 + h * 100 + r).ToString();
    }

    /// <summary>
    /// Comma decimal, no leading or trailing zeros: "2.5", "2,50" and "02,5" all give "2,5".
    /// </summary>
    public static string Normalize(string number)
    {
        var m = Regex.Match(number.Trim(), @"^(?<int>\d+)(?:[,.](?<frac>\d+))?$");
        if (!m.Success) return number.Trim();
        var whole = m.Groups["int"].Value.TrimStart('0');
        var fraction = m.Groups["frac"].Value.TrimEnd('0');
        return (whole.Length == 0 ? "0" : whole) + (fraction.Length == 0 ? "" : "," + fraction);
    }

    /// <summary>
    /// Every number in the text in canonical form ("120/80" gives 120 and 80, "’22" gives 22). With
    /// convertWords German number words count too, also before "mal" ("dreimal" gives 3).
    /// </summary>
    public static IEnumerable<string> Extract(string text, bool convertWords)
    {
        var pattern = convertWords ? @"\d+(?:[,.]\d+)?|\p{L}+" : @"\d+(?:[,.]\d+)?";
        foreach (Match m in Regex.Matches(text, pattern))
        {
            if (char.IsDigit(m.Value[0])) { yield return Normalize(m.Value); continue; }
            var word = Regex.Replace(m.Value, "(?<=.)mal$", "", RegexOptions.IgnoreCase);
            var value = NormalizeNumberWords(word);
            if (value != word) yield return value;
        }
    }

    /// <summary>
    /// Writes a four-digit year back as ’22 when the source gives it only as a short year ("Jahr
    /// 22", "’22"); a year stated in full stays, and short years are never expanded.
    /// </summary>
    public static string PreserveShortYears(string evidence, string paragraph)
    {
        var shortYears = Regex.Matches(evidence, @"(?:\bJahre?s?\s+|['’‘´`])(?<y>\d{1,2}|\p{L}+)\b", RegexOptions.IgnoreCase)
            .Select(m => Normalize(NormalizeNumberWords(m.Groups["y"].Value))).ToHashSet();
        return Regex.Replace(paragraph, @"\b(?:19|20)(?<y>\d{2})\b",
            m => shortYears.Contains(Normalize(m.Groups["y"].Value)) ? "’" + m.Groups["y"].Value : m.Value);
    }

    /// <summary>
    /// When the source speaks of a half hour, "30 Minuten" or "0,5 Stunden" is taken out of the
    /// text used for the number check.
    /// </summary>
    public static string WithoutSupportedHalfHour(string evidence, string text)
        => Regex.IsMatch(evidence, @"\bhalbe[nr]?\s+Stunde\b", RegexOptions.IgnoreCase)
            ? Regex.Replace(text, @"\b(?:30\s*(?:Minuten|min)|0[,.]5\s*(?:Stunden?|h))\b", "", RegexOptions.IgnoreCase)
            : text;
}
