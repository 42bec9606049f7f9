/*
 * Turns a raw transcript into numbered passages with an inferred speaker, then checks a model's
 * JSON assignment of passage ids to report sections against those passages and builds the section
 * texts. Split must run first, because its ids and speaker labels are what Assemble checks
 * references against and uses to pair a question with the passage right after it. Assemble throws
 * InvalidDataException on structural faults. Symptom text that cannot be found in its source
 * passage is moved into Unklarheiten instead of rejected, and so is every passage that no section
 * cites.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace QUAVARIO;
public static class ReportEvidence
{
    /// <summary>
    /// Decodes HTML entities, drops bold markers but keeps their inner text, and removes a trailing
    /// backslash line break, so speaker labels are matched on plain text; Split still stores the
    /// untouched original.
    /// </summary>
    public static string ReadableText(string text) => Regex.Replace(Regex.Replace(System.Net.WebUtility.HtmlDecode(text), @"\*\*(.+?)\*\*|__(.+?)__", m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value), @"\\\s*$", "").Trim();
    public static ReportPassage[] Split(string transcript) {
        // Each line is cut at whitespace after . ! or ? when an uppercase letter or digit follows,
        // so "Arzt: Haben Sie Fieber? Patientin: Ja." yields two passages, ids 1 and 2.
        IEnumerable<string> parts=transcript.Split(new[] {'\r','\n'},StringSplitOptions.RemoveEmptyEntries).SelectMany(line=>Regex.Split(line.Trim(),@"(?<=[.!?])\s+(?=[\p{Lu}\d])")).Where(s=>!string.IsNullOrWhiteSpace(s));
        string speaker="Unbekannt"; var result=new List<ReportPassage>();
        foreach(string original in parts) { string text=ReadableText(original); Match match=Regex.Match(text,@"^(?:\[[^\]]+\]\s*)*(?<speaker>[^:\r\n]{1,80}):\s*");
          // A recognised label, or any label behind a bracketed tag, sets the speaker. An
          // unrecognised label, a Markdown heading or a rule resets it to Unbekannt. A passage
          // without a label inherits the previous speaker, so later sentences of a line keep that
          // line's label.
          if(match.Success&&(text.StartsWith('[')||Regex.IsMatch(match.Groups["speaker"].Value,@"^(Patient(?:in)?|Arzt|Ärztin|Sprecher|Kanal)\b",RegexOptions.IgnoreCase))) speaker=match.Groups["speaker"].Value; else if(match.Success||Regex.IsMatch(text,@"^#{1,6}\s|^[-*_]{3,}$")) speaker="Unbekannt";
          // Ids run from 1 and equal list position plus one, which Assemble relies on when it
          // takes id+1 as the answer to a question.
          result.Add(new(result.Count+1,original.Trim(),speaker)); }
        return result.ToArray();
    }
    public static ReportSections Assemble(IReadOnlyList<ReportPassage> passages,string response) {
        using JsonDocument doc=ModelJson.Parse(response); if(doc.RootElement.ValueKind!=JsonValueKind.Object) throw new InvalidDataException("Ungültige Zuordnung der Originalaussagen.");
        // symptomIds collects symptoms whose text or duration could not be confirmed;
        // verificationIds collects passages where the symptom is only part of the sentence.
        var source=passages.ToDictionary(p=>p.Id,p=>p.Text); var selected=new Dictionary<string,List<int>>(); var anamnese=new List<(int,string)>(); var used=new HashSet<int>(); var symptomIds=new HashSet<int>(); var verificationIds=new HashSet<int>();
        // Every section name must map to an array, and the indexing below also needs Unklarheiten,
        // Befund, Beurteilung and Vorgehen among the names.
        foreach(string section in ReportTemplates.SectionNames) { if(!doc.RootElement.TryGetProperty(section,out var array)||array.ValueKind!=JsonValueKind.Array) throw new InvalidDataException("Das Modell hat keine vollständige Zuordnung geliefert."); var ids=new List<int>();
          foreach(var e in array.EnumerateArray()) { if(section=="Anamnese"&&e.ValueKind==JsonValueKind.Object) {
              if(!e.TryGetProperty("id",out var idElement)||idElement.ValueKind!=JsonValueKind.Number||!idElement.TryGetInt32(out int symptomId)||!source.ContainsKey(symptomId)||!e.TryGetProperty("symptom",out var symptomElement)||symptomElement.ValueKind!=JsonValueKind.String) throw new InvalidDataException("Ungültiger Quellenverweis für ein Symptom.");
              string symptom=symptomElement.GetString()!.Trim(); if(!e.TryGetProperty("evidenceIds",out var verificationIdsElement)||verificationIdsElement.ValueKind!=JsonValueKind.Array||verificationIdsElement.GetArrayLength()==0) throw new InvalidDataException("Bestätigende Originalaussage für das Symptom fehlt.");
              foreach(var evidenceId in verificationIdsElement.EnumerateArray()) if(evidenceId.ValueKind!=JsonValueKind.Number||!evidenceId.TryGetInt32(out int verificationId)||!source.ContainsKey(verificationId)) throw new InvalidDataException("Ungültiger Verweis auf die bestätigende Originalaussage.");
              // A question counts only if the next id is from another speaker, is cited in
              // evidenceIds, opens with an affirmation such as ja and has no negation or hedging.
              // Otherwise the entry is dropped without being flagged.
              if(source[symptomId].Contains('?')) { ReportPassage question=passages.First(p=>p.Id==symptomId); ReportPassage? answer=passages.FirstOrDefault(p=>p.Id==symptomId+1);
                  if(answer==null||answer.SpeakerContext==question.SpeakerContext||!verificationIdsElement.EnumerateArray().Any(v=>v.GetInt32()==answer.Id)) continue;
                  string answerBody=Regex.Replace(answer.Text,@"^(?:\[[^\]]+\]\s*)*[^:]{1,80}:\s*","");
                  if(!Regex.IsMatch(answerBody,@"^(ja|doch|genau|stimmt|das stimmt)\b",RegexOptions.IgnoreCase)||Regex.IsMatch(answerBody,@"\b(nein|nicht|kein\w*|vielleicht|eventuell|möglicherweise|unsicher|weiß|weiss)\b",RegexOptions.IgnoreCase)) continue; }
              // Matching ignores case and whitespace runs, and the symptom then takes the source's
              // own spelling.
              string normalizedSource=normalize(source[symptomId]),normalizedSymptom=normalize(symptom);int symptomStart=normalizedSource.IndexOf(normalizedSymptom,StringComparison.OrdinalIgnoreCase);
              if(symptom.Length==0||symptomStart<0) { symptomIds.Add(symptomId); continue; } symptom=normalizedSource.Substring(symptomStart,normalizedSymptom.Length);
              if(!e.TryGetProperty("duration",out var durationElement)||durationElement.ValueKind!=JsonValueKind.String||!e.TryGetProperty("durationId",out var durationIdElement)||durationIdElement.ValueKind!=JsonValueKind.Number||!durationIdElement.TryGetInt32(out int durationId)) throw new InvalidDataException("Ungültiger Quellenverweis für die Symptomdauer.");
              // A duration from another passage is kept only if that passage names the symptom or
              // comes right after a question naming it. For example, Fieber from "Haben Sie
              // Fieber?" (id 1) with "seit zwei Tagen" from id 2 qualifies and gives "Fieber –
              // seit zwei Tagen".
              string duration=durationElement.GetString()!.Trim(); if(duration.Length>0) { if(!source.ContainsKey(durationId)) { symptomIds.Add(symptomId); continue; } string normalizedDurationSource=normalize(source[durationId]),normalizedDuration=normalize(duration);int durationStart=normalizedDurationSource.IndexOf(normalizedDuration,StringComparison.OrdinalIgnoreCase); if(durationStart<0) { symptomIds.Add(symptomId); continue; } duration=normalizedDurationSource.Substring(durationStart,normalizedDuration.Length); if(durationId!=symptomId) { ReportPassage? previousDurationAnswer=passages.FirstOrDefault(p=>p.Id==durationId-1); if(!(normalizedDurationSource.Contains(symptom,StringComparison.OrdinalIgnoreCase)||(previousDurationAnswer!=null&&previousDurationAnswer.Text.Contains('?')&&previousDurationAnswer.Text.Contains(symptom,StringComparison.OrdinalIgnoreCase)))) { duration=""; symptomIds.Add(symptomId); } } }
              string display=duration.Length==0?symptom:$"{symptom} – {duration}"; if(!anamnese.Contains((symptomId,display))) anamnese.Add((symptomId,display)); if(!ids.Contains(symptomId)) ids.Add(symptomId);
              // If the passage without its speaker label differs from the symptom, ignoring end
              // punctuation, the passage is marked for checking; "Haben Sie Fieber?" differs from
              // "Fieber".
              if(normalize(Regex.Replace(source[symptomId],@"^(?:\[[^\]]+\]\s*)*(?:Patient(?:in)?(?: sagt)?|Arzt(?: sagt)?|Ärztin(?: sagt)?|Sprecher \d+):\s*","",RegexOptions.IgnoreCase)).TrimEnd('.','!','?')!=normalize(symptom).TrimEnd('.','!','?')) verificationIds.Add(symptomId); continue; }
              // A plain number adds the whole passage; in Anamnese its full text is also listed.
              if(e.ValueKind!=JsonValueKind.Number||!e.TryGetInt32(out int id)||!source.ContainsKey(id)) throw new InvalidDataException("Das Modell verweist auf eine unbekannte Originalaussage."); if(!ids.Contains(id)) ids.Add(id); if(section=="Anamnese") anamnese.Add((id,source[id])); }
          selected.Add(section,ids); } used=selected.Values.SelectMany(ids=>ids).ToHashSet();
        // Unklarheiten receives every passage no section cited, plus the unconfirmed symptoms.
        selected["Unklarheiten"].AddRange(passages.Where(p=>!used.Contains(p.Id)).Select(p=>p.Id)); selected["Unklarheiten"].AddRange(symptomIds);
        // Marked passages are added only when no section other than Anamnese cites them, so id 1
        // above lands here unless, say, Befund lists it.
        selected["Unklarheiten"].AddRange(verificationIds.Where(id=>!selected.Where(pair=>pair.Key!="Anamnese").SelectMany(pair=>pair.Value).Contains(id)));
        // Anamnese is sorted by passage id and keeps insertion order within one id; the other
        // sections list distinct ids in ascending order, each as its original text.
        return new() { Anamnese=string.Join(Environment.NewLine,anamnese.Distinct().OrderBy(s=>s.Item1).Select(s=>s.Item2)), Befund=joinSection("Befund"), Beurteilung=joinSection("Beurteilung"), Vorgehen=joinSection("Vorgehen"), Unklarheiten=joinSection("Unklarheiten")};
        string normalize(string s)=>Regex.Replace(s,@"\s+"," ").Trim(); string joinSection(string key)=>string.Join(Environment.NewLine,selected[key].Distinct().Order().Select(id=>source[id]));
    }
    /// <summary>
    /// Collapses each run of whitespace to one space and trims, the same as the local normalize in
    /// Assemble.
    /// </summary>
    internal static string NormalizeWhitespace(string s) => Regex.Replace(s,@"\s+"," ").Trim();
}
