/*
 * Tests the live-session helpers that need no window. LiveSummarySession is driven by
 * TaskCompletionSource objects that the test completes by hand, so the order in which summaries
 * finish is fully controlled. The other tests pin exact strings: cache hits and misses in
 * CompletedSummaryCache, speaker labels and renaming in SpeakerLabels, paragraph layout in
 * LiveTextFormatter, and MedicationVocabulary.BuildPrompt's normalisation, its unknown-name
 * refusal and its byte limit.
 */
using System.IO;
using System.Text;

namespace QUAVARIO.Tests;

public class LivePartsTests
{
    [Fact]
    public async Task LiveSummarySessionRunsOneAtATimeAndDropsLateResults()
    {
        // Every summariser call is recorded with the source it must complete, so runs.Count is the
        // number of summaries actually started.
        var runs = new List<(string Text, TaskCompletionSource<ReportSections> Done)>();
        var session = new LiveSummarySession((text, _) =>
        {
            var done = new TaskCompletionSource<ReportSections>();
            runs.Add((text, done));
            return done.Task;
        });

        var first = session.TryUpdateAsync("Guten Tag");
        // While a run is in flight, further updates return null at once and start nothing.
        Assert.Null(await session.TryUpdateAsync("Guten Tag, Husten"));
        // Text that is only whitespace returns null without a run.
        Assert.Null(await session.TryUpdateAsync("  "));
        var report = new ReportSections { Anamnese = "Husten" };
        runs[0].Done.SetResult(report);
        Assert.Same(report, await first);
        // The same text as the last finished run is not summarised again; Assert.Single confirms
        // that still only one run exists.
        Assert.Null(await session.TryUpdateAsync("Guten Tag"));
        Assert.Single(runs);

        var late = session.TryUpdateAsync("Guten Tag, Husten");
        var stop = session.StopAsync();
        // StopAsync waits for the run that is still in flight.
        Assert.False(stop.IsCompleted);
        runs[1].Done.SetResult(new ReportSections { Anamnese = "zu spät" });
        await stop;
        // A result that arrives after stop is dropped: the pending update yields null rather than
        // the late report.
        Assert.Null(await late);
        Assert.Null(await session.TryUpdateAsync("Noch mehr Text"));
        // After stop, no update starts a run, so the count stays at two.
        Assert.Equal(2, runs.Count);
    }

    [Fact]
    public void CompletedSummaryCacheReusesOnlyExactMatch()
    {
        const string source = "Arzt: Was fehlt Ihnen? Patient: Husten.", template = "general-practice-summary-v2";
        var settings = new AiSettings();
        var report = new ReportSections { IsConversationSummary = true, SourceTranscript = source, GeneratorVersion = "fluent-reviewed-build71", Kontaktgrund = "Husten" };
        var cache = new CompletedSummaryCache();
        cache.Store(source, settings, report);

        // A copy of equal settings hits the cache, so settings are compared by their values, not
        // by reference.
        Assert.Equal("Husten", cache.Get(source, settings.Copy(), template, "gpt-realtime")!.Kontaktgrund);
        // Each miss below changes one input: a trailing space in the source, the Europe flag, the
        // template or the model.
        Assert.Null(cache.Get(source + " ", settings, template, "gpt-realtime"));
        Assert.Null(cache.Get(source, new AiSettings { Europe = false }, template, "gpt-realtime"));
        Assert.Null(cache.Get(source, settings, "free-v1", "gpt-realtime"));
        Assert.Null(cache.Get(source, settings, template, "gpt-4.1"));
        var openAi = new AiSettings { DefaultProvider = "OpenAI" };
        cache.Store(source, openAi, report);
        // An entry stored with DefaultProvider "OpenAI" is found for gpt-4.1.
        Assert.NotNull(cache.Get(source, openAi, template, "gpt-4.1"));

        cache.Clear();
        cache.Store(source, settings, new ReportSections { IsConversationSummary = true, SourceTranscript = source, GeneratorVersion = "alt" });
        // A stored report with a different GeneratorVersion is never reused, even when all other
        // inputs match.
        Assert.Null(cache.Get(source, settings, template, "gpt-realtime"));
    }

    [Fact]
    public void SpeakerLabelsFormatAndRename()
    {
        // The track starts at 10:00:00 with zero offset; a turn starting at 75 seconds therefore
        // prints as 10:01:15.
        var track = new AudioTrackInfo { StartedAt = new DateTimeOffset(2024, 3, 1, 10, 0, 0, TimeSpan.Zero) };
        var doc = new CaseDocument { AudioTracks = [new AudioTrackInfo(), track] };
        // The track is second in AudioTracks, hence A2, and the zero-based speaker 2 prints as S3.
        SpeakerTurn Turn(int speaker, string text) => new() { TrackId = track.Id, Speaker = speaker, Start = 75, Text = text };

        Assert.Equal("[10:01:15] [A2/S3] Sprecher 3: Guten Tag", SpeakerLabels.Format(doc, Turn(2, "Guten Tag")));
        // A name stored under the track and zero-based speaker replaces the generic "Sprecher 3"
        // label.
        doc.SpeakerNames[SpeakerLabels.Key(track.Id, 2)] = "Ärztin";
        Assert.Equal("[10:01:15] [A2/S3] Ärztin: Guten Tag", SpeakerLabels.Format(doc, Turn(2, "Guten Tag")));
        // A negative speaker prints as "unklar", and blank text is replaced by a notice to check
        // the audio.
        Assert.Equal("[10:01:15] [A2/unklar] Überlappung / Zuordnung unklar: [Kein sicherer Text erkannt – Audio prüfen]", SpeakerLabels.Format(doc, Turn(-1, " ")));
        // A turn whose track is not in the document throws instead of printing a label.
        Assert.Throws<InvalidDataException>(() => SpeakerLabels.Format(doc, new SpeakerTurn { TrackId = Guid.NewGuid() }));

        string transcript = "[10:00:01] [A2/S1] Sprecher 1: Uhrzeit: 10 Uhr\n[10:00:05] [A2/S2] Sprecher 2: Gut\n[10:00:09] [A1/S1] Sprecher 1: Hallo";
        Assert.Equal("[10:00:01] [A2/S1] Patientin: Uhrzeit: 10 Uhr\n[10:00:05] [A2/S2] Sprecher 2: Gut\n[10:00:09] [A1/S1] Sprecher 1: Hallo",
            SpeakerLabels.Rename(transcript, 1, 0, "Patientin"));
        // Names containing a colon, brackets or a line break are refused, and so is a 61-character
        // name.
        foreach (var refused in new[] { "Dr: X", "[A1]", "Zeile\nzwei", new string('x', 61) })
            Assert.Throws<InvalidOperationException>(() => SpeakerLabels.Rename(transcript, 1, 0, refused));
    }

    [Fact]
    public void LiveTextFormatterMakesParagraphs() =>
        Assert.Equal("Wie geht es?\r\n\r\nGut.\r\n\r\nDanke", LiveTextFormatter.Format("  Wie geht es? Gut.\r\n\r\n \n\t Danke  "));

    [Fact]
    public void MedicationVocabularyBuildPrompt()
    {
        // Splits on semicolons, line breaks and commas, trims each entry, drops the empty last
        // entry and the case-insensitive duplicate, keeps the spelling of the first occurrence,
        // and rejoins with ", ".
        Assert.Equal("Ramipril, metformin", MedicationVocabulary.BuildPrompt(" Ramipril;RAMIPRIL\r\n metformin ,"));
        Assert.Throws<InvalidDataException>(() => MedicationVocabulary.BuildPrompt("Ramipril, Zaubertrank"));

        // An umlaut name plus other names, filled up to an exact length: 200 bytes pass, 200 characters do not.
        var names = MedicationVocabulary.Entries.Select(e => e.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The first name whose UTF-8 form is longer than its character count, so the limit can be
        // shown to count bytes.
        string umlaut = names.First(n => Encoding.UTF8.GetByteCount(n) > n.Length);
        string Prompt(int length)
        {
            var chosen = new List<string> { umlaut };
            // Backtracking search over ASCII-only names for a list whose total length is exactly
            // the requested characters; each added name costs its length plus 2 for the ", "
            // before it. Example: with 12 characters left, names of 4 and 6 characters fill it
            // exactly, since 4 + 2 + 6 + 2 = 12.
            bool Fill(int i, int left)
            {
                if (left == 0) return true;
                if (i == names.Length || left < 0) return false;
                if (names[i].All(c => c < 128)) { chosen.Add(names[i]); if (Fill(i + 1, left - names[i].Length - 2)) return true; chosen.RemoveAt(chosen.Count - 1); }
                return Fill(i + 1, left);
            }
            Assert.True(Fill(0, length - umlaut.Length));
            return string.Join(", ", chosen);
        }
        // Only the umlaut name has extra bytes, so this length gives exactly MaxPromptBytes in
        // UTF-8. Example: with a limit of 200 and a 9-character, 10-byte name, the prompt is 199
        // characters and 200 bytes.
        string fits = Prompt(MedicationVocabulary.MaxPromptBytes - Encoding.UTF8.GetByteCount(umlaut) + umlaut.Length);
        Assert.Equal(fits, MedicationVocabulary.BuildPrompt(fits));
        // MaxPromptBytes characters exceed the limit by the umlaut's extra bytes, so this prompt
        // is refused.
        Assert.Throws<InvalidDataException>(() => MedicationVocabulary.BuildPrompt(Prompt(MedicationVocabulary.MaxPromptBytes)));
    }
}
