/*
 * Builds a German error message that shows the transcript passages behind a failing summary check.
 * The transcript is split into numbered passages. For every summary key named in the problem text,
 * the evidence ids that key's section cites are kept if such a passage exists. Parsing or section
 * errors are swallowed, and the message then quotes the whole transcript instead.
 */
namespace QUAVARIO;

using System.Text.Json;

public static class ValidationContext
{
    public static string Describe(
        string transcript,
        string content,
        string problem
    )
    {
        var passages = ReportEvidence.Split(transcript);
        var ids = new HashSet<int>();
        try
        {
            using var document = ModelJson.Parse(content);
            var sections = SummarySections.Read(document.RootElement);
            // Keys are picked by a case-insensitive substring search in the problem text, so a key
            // named there without being meant is also used.
            foreach (
                var key in ReportTemplates.SummaryKeys.Where(k =>
                    problem.Contains(k, StringComparison.OrdinalIgnoreCase)
                )
            )
            {
                // Non-integer ids and ids with no matching passage are ignored.
                if (sections[key]
                        .TryGetProperty("evidenceIds", out var cited) &&
                    cited.ValueKind == JsonValueKind.Array)
                    foreach (var item in cited.EnumerateArray())
                        if (
                            item.TryGetInt32(out var number) &&
                            passages.Any(p => p.Id == number)
                        )
                            ids.Add(number);
            }
        }
        catch (Exception ex) when (
            ex is JsonException
                or InvalidDataException
                or InvalidOperationException
        )
        {
        }
        // With ids, SummaryQualityChecks.WithQuestionContext chooses and orders the passage ids to
        // show, and their texts are joined by CRLF. Without ids, the full transcript is used.
        var visibleTranscript =
            ids.Count > 0
                ? string.Join(
                    "\r\n",
                    SummaryQualityChecks
                        .WithQuestionContext(passages, ids)
                        .Select(id =>
                            passages.Single(p => p.Id == id)
                                .Text
                        )
                )
                : transcript;
        return problem
            + "\r\n\r\n"
            + (
                ids.Count > 0
                    ? "Zugeordnete Stelle im Live-Text:"
                    : "Keine einzelne Stelle zuordenbar. Verwendeter Live-Text:"
            )
            + "\r\n„"
            + visibleTranscript
            + "“";
    }
}
