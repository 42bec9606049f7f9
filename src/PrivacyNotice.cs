/*
 * Loads the privacy notice from an embedded resource on first use of the class and exposes its
 * SHA-256 hash as uppercase hex. A missing resource makes that first access fail.
 */
using System.Security.Cryptography;
using System.Text;

namespace QUAVARIO;

public static class PrivacyNotice
{
    public const string Version = "2026-09-24.72";

    public static string Text { get; } = Load();

    public static string Hash =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Text)));

    private static string Load()
    {
        using var stream = typeof(PrivacyNotice).Assembly.GetManifestResourceStream("QUAVARIO.Assets.PrivacyNotice.txt")
            ?? throw new InvalidDataException("Die Datenschutzerklärung fehlt. QUAVARIO kann nicht gestartet werden.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The notice is shown only without a current acknowledgment. A declined dialog returns false,
    /// and an accepted one still requires the store to report current afterwards.
    /// </summary>
    public static bool EnsureAcknowledged(PrivacyNoticeStore store, Func<bool> showNotice) =>
        store.IsCurrent() || showNotice() && store.IsCurrent();
}
