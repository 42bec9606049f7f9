using System.Text.Json;
using System.Text.RegularExpressions;

namespace QUAVARIO;

/// <summary>Assembles the private report body from source-bound transcript passages, while the model supplies only section-to-ID routing. Non-routed clauses are retained before finishing, so a refusal cannot surface in the clinical note and an omitted sentence is not lost.</summary>
public static class GroundedSummary
{
    public const string Version = "source-bound-v1";
    const string MedicationTerms = @"medikament|tablett|inhal|spray|dosis|dosier|milligramm|mikrogramm|\bmg\b|\bµg\b|einnehm|eingenomm|blutverdünn|spritzen|autoinjektor|präparat|antazid|salbe|creme|tropfen|eisentablett";
    const string HistoryTerms = @"vorerkrank|krankheit|erkrankung|bekannt|familie|mutter|vater|operiert|operation|allergie|diabetes|bluthochdruck|copd|asthma|depression|unterfunktion|vorhofflimmer|herzschwäche|magengeschwür|neurodermitis|gesund";

    static bool Matches(string text, string pattern)
        => Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    public static Dictionary<string, HashSet<int>> EmptyRoutes()
        => ReportTemplates.SummaryKeys.ToDictionary(k => k, _ => new HashSet<int>());

    /// <summary>Reads the exact schema of one field per summary section. Unknown or missing fields are rejected before any text is examined.</summary>
    public static Dictionary<string, HashSet<int>> ReadRoutes(string content, IReadOnlyCollection<ReportPassage> allowed)
    {
        using var json = JsonDocument.Parse(content);
        if (json.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Ungültige Quellenzuordnung.");
        var routes = EmptyRoutes();
        var valid = allowed.Select(p => p.Id).ToHashSet();
        // The field count must equal the section count, so any extra property is rejected even
        // when all required ones are present.
        if (json.RootElement.EnumerateObject().Count() != routes.Count)
            throw new InvalidDataException("Unerwartete Felder in der Quellenzuordnung.");
        foreach (var key in ReportTemplates.SummaryKeys)
        {
            if (!json.RootElement.TryGetProperty(key, out var ids) || ids.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("Alle sechs Abschnitte benötigen eine Liste von Quellen-IDs.");
            // Duplicate IDs collapse in the set; any non-integer or ID outside the allowed
            // passages rejects the whole routing.
            foreach (var id in ids.EnumerateArray())
                if (id.ValueKind != JsonValueKind.Number || !id.TryGetInt32(out var n) || !valid.Contains(n))
                    throw new InvalidDataException("Unbekannte Quellen-ID.");
                else routes[key].Add(n);
        }
        return routes;
    }

    public static ReportSections Assemble(string transcript, IReadOnlyDictionary<string, HashSet<int>> modelRoutes)
    {
        var source = ReportEvidence.Split(transcript);
        if (source.Length == 0) throw new InvalidOperationException("Es fehlt ein Transkript.");
        var routes = EmptyRoutes();
        var existing = source.Select(p => p.Id).ToHashSet();
        foreach (var key in routes.Keys)
        {
            // Every section must be present in the model routes, and each ID must exist in this
            // transcript.
            if (!modelRoutes.TryGetValue(key, out var selected) || selected.Any(id => !existing.Contains(id))) throw new InvalidDataException("Unvollständige oder ungültige Quellenzuordnung.");
            routes[key].UnionWith(selected);
        }
        var turns = new List<List<ReportPassage>>();
        foreach (var passage in source)
        {
            // A turn is a maximal run of consecutive passages with the same speaker context, e.g.
            // A,A,B,A gives three turns.
            if (turns.Count == 0 || turns[^1][^1].SpeakerContext != passage.SpeakerContext) turns.Add([]);
            turns[^1].Add(passage);
        }
        var turnById = turns.SelectMany((turn, index) => turn.Select(p => (p.Id, Index: index))).ToDictionary(x => x.Id, x => x.Index);
        // Deterministic high-recall medication/history coverage. A prescription may be absent from the conversation, but if the transcript has it, it is never silently dropped.
        foreach (var passage in source)
        {
            var text = SourceText(passage);
            // Keyword matching adds passages regardless of the model, so a medication mention is
            // never lost; new prescriptions go to therapy instead of current medication.
            if (Matches(text, MedicationTerms)) routes[MedicationPlacement.IsNewPrescription(text) ? "Therapie" : "Medikamente"].Add(passage.Id);
            if (Matches(text, HistoryTerms)) routes["FruehereKrankheiten"].Add(passage.Id);
            if (Matches(text, "rauch|zigarett|tabak|nikotin")) routes["Tabak"].Add(passage.Id);
        }
        if (routes["Kontaktgrund"].Count == 0)
        {
            // With no reason for contact routed, the first patient turn is used, or the first turn
            // if no patient turn exists.
            var start = turns.FirstOrDefault(t => Matches(t[0].SpeakerContext, @"^Patient(?:in)?\b")) ?? turns[0];
            routes["Kontaktgrund"].UnionWith(start.Select(p => p.Id));
        }
        // The model may omit necessary turn context (especially the answer after a question). Add only deterministic source turns: this keeps omissions out and avoids adding inferred content.
        foreach (var key in routes.Keys.ToArray()) routes[key] = Expand(routes[key]);
        // Completion guarantee: any ordinary patient content that the model omitted remains in the current-symptom block.
        var covered = routes.SelectMany(r => r.Value).ToHashSet();
        // Leftover passages are expanded too, so an orphaned answer keeps its question; this may
        // duplicate passages already in other sections.
        routes["AktuellerZustand"].UnionWith(Expand(source.Where(p => !covered.Contains(p.Id)).Select(p => p.Id)));

        var result = new ReportSections { IsConversationSummary = true, SourceTranscript = transcript, SourceBound = true, GeneratorVersion = Version };
        // Evidence IDs are stored sorted so the rendered order can be traced back to the source.
        result.EvidenceIds = routes.ToDictionary(x => x.Key, x => x.Value.Order().ToArray());
        // Preserve the canonical section order.
        var sections = ReportTemplates.SummaryKeys.Select(key => Render(source, routes[key])).ToArray();
        result.SetValues(sections);
        // Set after SetValues so a freshly assembled report never counts as edited.
        result.ManuallyEdited = false;
        return result;

        HashSet<int> Expand(IEnumerable<int> selected)
        {
            var expanded = new HashSet<int>();
            foreach (var id in selected.ToArray())
            {
                var turnIndex = turnById[id];
                var turn = turns[turnIndex];
                expanded.UnionWith(turn.Select(p => p.Id));
                // The previous turn is added only if it prompted this one and came from a
                // different speaker, so a question answered here travels with its answer.
                if (turnIndex > 0 && IsPromptingTurn(turns[turnIndex - 1]) && turns[turnIndex - 1][0].SpeakerContext != turn[0].SpeakerContext) expanded.UnionWith(turns[turnIndex - 1].Select(p => p.Id));
                // In the same way, a prompting turn takes along the reply that follows it.
                if (IsPromptingTurn(turn) && turnIndex + 1 < turns.Count && turns[turnIndex + 1][0].SpeakerContext != turn[0].SpeakerContext) expanded.UnionWith(turns[turnIndex + 1].Select(p => p.Id));
            }
            return expanded;
        }
    }

    public static string SourceText(ReportPassage passage)
    {
        var m = PrefixMatch(passage);
        var text = ReportEvidence.ReadableText(passage.Text);
        // Strips any leading bracketed tags plus the "Speaker:" prefix, e.g. "[00:12] Arzt: Seit
        // wann?" gives "Seit wann?".
        return m.Success ? text[m.Length..].Trim() : text;
    }

    static Match PrefixMatch(ReportPassage p)
        => Regex.Match(ReportEvidence.ReadableText(p.Text), @"^(?:\[[^\]]+\]\s*)*" + Regex.Escape(p.SpeakerContext) + @":\s*", RegexOptions.CultureInvariant);

    static bool HasPrefix(ReportPassage p) => PrefixMatch(p).Success;
    /// <summary>
    /// A passage counts as a question if it has a question mark or starts with a German
    /// interrogative or verb-first word.
    /// </summary>
    internal static bool IsQuestion(ReportPassage p) => p.Text.Contains('?') || Matches(SourceText(p), @"^(haben|hatten|gab|gibt|nehmen|nehmt|sind|ist|war|waren|können|kann|bestehen|besteht|welche|welcher|welches|was|wie|wo|wann|seit wann|rauchen|wurde|wurden|beschreiben|erzählen)\b");

    static string Render(IEnumerable<ReportPassage> source, HashSet<int> selected)
    {
        var lines = new List<string>();
        string? last = null;
        foreach (var passage in source.Where(p => selected.Contains(p.Id)))
        {
            var text = SourceText(passage);
            // Consecutive selected passages from the same speaker without their own prefix join
            // onto one line; a gap in the selection can merge passages that were not adjacent.
            if (last == passage.SpeakerContext && !HasPrefix(passage)) lines[^1] += " " + text;
            else { lines.Add($"{passage.SpeakerContext}: {text}"); last = passage.SpeakerContext; }
        }
        return string.Join(Environment.NewLine + Environment.NewLine, lines);
    }

    /// <summary>
    /// Every doctor turn counts as prompting, even with no question in it, so the patient reply
    /// that follows is always kept with it.
    /// </summary>
    internal static bool IsPromptingTurn(List<ReportPassage> turn) => turn.Any(IsQuestion) || Matches(turn[0].SpeakerContext, @"^(Arzt|Ärztin)\b");
}
