namespace QUAVARIO;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        var privacy = new PrivacyNoticeStore();
        // Declining the privacy notice ends the program before any window opens.
        if (!PrivacyNotice.EnsureAcknowledged(privacy, () =>
            {
                using var notice = new PrivacyNoticeForm(true);
                // Closing the window counts as declining, like "Ablehnen".
                if (notice.ShowDialog() != DialogResult.OK) return false;
                // Recorded only after "Zustimmen", so the notice is asked again next start
                // otherwise.
                privacy.Acknowledge();
                return true;
            }))
            return;
        Application.Run(new MainForm());
    }
}
