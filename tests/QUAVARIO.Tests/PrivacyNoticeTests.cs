/*
 * Tests PrivacyNoticeStore and EnsureAcknowledged: the prompt callback's answer decides
 * acknowledgement, and a fresh store finds a recorded acknowledgement without asking again. A
 * changed version, a changed hash or an unreadable file counts as not current.
 */
namespace QUAVARIO.Tests;

public class PrivacyNoticeTests
{
    [Fact]
    public void AcknowledgementIsRecordedOnceAndAskedAgainForAChangedNotice()
    {
        var directory = Path.Combine(Path.GetTempPath(), "quavario-privacy-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new PrivacyNoticeStore(directory);
            Assert.False(store.IsCurrent());
            // A declined prompt returns false and records nothing.
            Assert.False(PrivacyNotice.EnsureAcknowledged(store, () => false));
            Assert.True(PrivacyNotice.EnsureAcknowledged(store, () => { store.Acknowledge(); return true; }));
            // A new store over the same folder must not prompt; the throwing callback proves it is
            // never called.
            Assert.True(PrivacyNotice.EnsureAcknowledged(new PrivacyNoticeStore(directory), () => throw new InvalidOperationException("asked again")));

            var file = Assert.Single(Directory.GetFiles(directory));
            var recorded = File.ReadAllText(file);
            // Each damaged content is written in turn: another version, the hash replaced by 64
            // zeros, and text that is not JSON.
            foreach (var changed in new[] { recorded.Replace(PrivacyNotice.Version, "2020-01-01.1"), recorded.Replace(PrivacyNotice.Hash, new string('0', 64)), "{kaputt" })
            {
                File.WriteAllText(file, changed);
                Assert.False(new PrivacyNoticeStore(directory).IsCurrent());
            }
        }
        finally
        {
            if (Directory.Exists(directory))
                Directory.Delete(directory, true);
        }
    }
}
