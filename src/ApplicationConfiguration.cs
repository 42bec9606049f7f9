/*
 * Sets process-wide visual styles, text rendering and per-monitor DPI mode; this must run before
 * any window exists.
 */
using System.Windows.Forms;

internal static class ApplicationConfiguration {
    public static void Initialize() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
