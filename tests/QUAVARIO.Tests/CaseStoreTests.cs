/*
 * Tests the encrypted per-case file store and the case document's workflow rules. It covers save
 * and load with a stored-version check, approval files written once, deleting the most recent
 * conversation together with its audio, and the preconditions of PrepareReportSource,
 * ValidateIdentity, Approve and NewRevision. Ready builds a document with identity, transcript and
 * one report section, which is enough to pass those checks once its source is prepared. Each test
 * gets its own folder under the temp path, and Dispose removes it if it exists.
 */
using System.IO;
using System.Text;

namespace QUAVARIO.Tests;

public class CaseStoreTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "quavario-cases-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    /// <summary>
    /// Physician is padded with spaces because approval must store it trimmed in ApprovedBy.
    /// </summary>
    static CaseDocument Ready() => new()
    {
        PatientId = "P-17", PatientName = "Erika Muster", Physician = " Dr. Beispiel ",
        WorkingTranscript = "Arzt: Was führt Sie her? Patientin: Husten.",
        Report = new ReportSections { Anamnese = "Husten seit drei Tagen." },
    };

    [Fact]
    public void SaveLoadRoundTripIsEncryptedAndRefusesStaleVersion()
    {
        var store = new CaseStore(dir);
        var doc = Ready();
        store.Save(doc);
        // The first save sets StorageVersion to 1, and the raw file must not contain the patient's
        // surname as plain UTF-8.
        Assert.Equal(1, doc.StorageVersion);
        byte[] raw = File.ReadAllBytes(store.FilePath(doc.Id));
        Assert.DoesNotContain("Muster", Encoding.UTF8.GetString(raw));

        var loaded = store.Load(doc.Id);
        Assert.Equal((1L, "Erika Muster", "Husten seit drei Tagen."), (loaded.StorageVersion, loaded.PatientName, loaded.Report.Anamnese));

        // doc and loaded both hold version 1. Saving doc moves the stored file on, so the later
        // save of loaded is stale and must throw. That refused save must leave loaded's version at
        // 1 and the file bytes unchanged.
        doc.PatientName = "Neu";
        store.Save(doc);
        loaded.PatientName = "Veraltet";
        raw = File.ReadAllBytes(store.FilePath(doc.Id));
        Assert.Throws<IOException>(() => store.Save(loaded));
        Assert.Equal(1, loaded.StorageVersion);
        Assert.Equal(raw, File.ReadAllBytes(store.FilePath(doc.Id)));
        Assert.Equal("Neu", store.Load(doc.Id).PatientName);
    }

    [Fact]
    public void ApprovedRevisionIsReadOnlyAndApprovalFileWrittenOnce()
    {
        var store = new CaseStore(dir);
        var doc = Ready();
        // Approval needs a prepared report source. Saving an approved revision also writes the
        // approval file named from the Id in N format and the revision number.
        doc.PrepareReportSource();
        doc.Approve(true);
        store.Save(doc);
        string approval = Path.Combine(dir, $"{doc.Id:N}.freigabe-1.quavario");
        byte[] approved = File.ReadAllBytes(approval);

        doc.Report.Anamnese = "Nachträglich geändert";
        // Once a document is approved, changing and saving it in place is refused.
        Assert.Throws<InvalidOperationException>(() => store.Save(doc));

        // NewRevision on a fresh load gives revision 2 of the same Id. Saving it must leave the
        // revision 1 approval file byte-identical and add no second approval file, because
        // revision 2 is unapproved.
        var next = store.Load(doc.Id).NewRevision();
        store.Save(next);
        Assert.Equal(2, store.Load(doc.Id).Revision);
        Assert.Equal(approved, File.ReadAllBytes(approval));
        Assert.Single(Directory.GetFiles(dir, "*.freigabe-*"));
    }

    [Fact]
    public void DeleteLastConversationRemovesExactlyThatCase()
    {
        var store = new CaseStore(dir);
        Assert.Null(store.LoadLast());
        var other = Ready();
        var last = Ready();
        store.Save(other);
        store.Save(last);
        store.Save(last); // leaves a .bak
        // LoadLast returns the case saved last, not the first one.
        Assert.Equal(last.Id, store.LoadLast()!.Id);

        string Audio(Guid id, string rest)
        {
            string path = Path.Combine(store.AudioDirectory, id.ToString("N") + rest);
            File.WriteAllText(path, "x");
            return path;
        }
        // Only audio files named by this case's Id, an underscore, a GUID and .wav or .mp3 are
        // deleted. A fixed name such as _notizen.wav, a .txt file, another case's audio and
        // another case's file all stay.
        string[] gone = [Audio(last.Id, $"_{Guid.NewGuid():N}.wav"), Audio(last.Id, $"_{Guid.NewGuid():N}.mp3")];
        string[] kept = [Audio(last.Id, "_notizen.wav"), Audio(last.Id, $"_{Guid.NewGuid():N}.txt"),
                         Audio(other.Id, $"_{Guid.NewGuid():N}.wav"), store.FilePath(other.Id)];

        store.DeleteLastConversation();
        Assert.All(gone, p => Assert.False(File.Exists(p)));
        Assert.All(kept, p => Assert.True(File.Exists(p)));
        // No file starting with the case Id remains in the case folder, including the backup left
        // by the second save.
        Assert.Empty(Directory.GetFiles(dir, last.Id.ToString("N") + "*"));
        // After the deletion LoadLast returns null even though another case is still stored.
        Assert.Null(store.LoadLast());
    }

    [Fact]
    public void PrepareReportSourceRules()
    {
        var doc = new CaseDocument();
        // A document without transcript text cannot become a report source.
        Assert.Throws<InvalidOperationException>(doc.PrepareReportSource);

        doc.WorkingTranscript = "Text";
        doc.PrepareReportSource();
        // Calling it twice still keeps one original, and the call marks transcription complete for
        // typed text.
        doc.PrepareReportSource();
        Assert.Single(doc.Originals);
        Assert.True(doc.TranscriptionComplete);

        // With audio tracks, transcription must already be marked complete, and then no original
        // copy is kept.
        var recorded = new CaseDocument { WorkingTranscript = "Text", AudioTracks = [new AudioTrackInfo()] };
        Assert.Throws<InvalidOperationException>(recorded.PrepareReportSource);
        recorded.TranscriptionComplete = true;
        recorded.PrepareReportSource();
        Assert.Empty(recorded.Originals);
    }

    [Fact]
    public void ValidateIdentityRules()
    {
        var doc = Ready();
        doc.Physician = "";
        // The physician is required by default and can be waived with requirePhysician false. A
        // birth date today is accepted, while tomorrow is refused with a message containing
        // Zukunft.
        Assert.Throws<InvalidOperationException>(() => doc.ValidateIdentity());
        doc.ValidateIdentity(requirePhysician: false);
        doc.BirthDate = DateTime.Today;
        doc.ValidateIdentity(false);
        doc.BirthDate = DateTime.Today.AddDays(1);
        Assert.Contains("Zukunft", Assert.Throws<InvalidOperationException>(() => doc.ValidateIdentity(false)).Message);
    }

    [Fact]
    public void ApproveRefusesStaleEmptyOrUncheckedAndNewRevisionReopens()
    {
        // Each case starts from a prepared document that would otherwise be approvable, applies
        // one change, and requires Approve to throw and leave the document unapproved.
        void Refused(Action<CaseDocument> change, bool check = true)
        {
            var doc = Ready();
            doc.PrepareReportSource();
            change(doc);
            Assert.Throws<InvalidOperationException>(() => doc.Approve(check));
            Assert.False(doc.IsApproved);
        }
        // A stale report, an empty report, a missing confirmation and incomplete transcription
        // each block approval on their own.
        Refused(d => d.ReportStale = true);
        Refused(d => d.Report = new ReportSections());
        Refused(d => { }, check: false);
        Refused(d => d.TranscriptionComplete = false);

        var ok = Ready();
        // NewRevision is only allowed on an approved document.
        Assert.Throws<InvalidOperationException>(() => ok.NewRevision());
        ok.PrepareReportSource();
        ok.Approve(true);
        Assert.Equal("Dr. Beispiel", ok.ApprovedBy);
        // An approved document can be neither approved again nor prepared again.
        Assert.Throws<InvalidOperationException>(() => ok.Approve(true));
        Assert.Throws<InvalidOperationException>(ok.PrepareReportSource);

        // The new revision keeps the Id, raises Revision to 2, clears the approval and copies the
        // report, while the source document stays approved.
        var next = ok.NewRevision();
        Assert.Equal((ok.Id, 2, false, ""), (next.Id, next.Revision, next.IsApproved, next.ApprovedBy));
        Assert.Equal("Husten seit drei Tagen.", next.Report.Anamnese);
        Assert.True(ok.IsApproved);
    }
}
