// .NET Framework 4.8 lacks these members that the program calls and that Polyfill does not supply.
// They are written as extension members so the calling lines read as on newer frameworks.
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace System.Windows.Forms
{
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace QUAVARIO
{
    internal static class MathF
    {
        public static float Sqrt(float x) => (float)Math.Sqrt(x);
        public static float Abs(float x) => Math.Abs(x);
    }

    /// <summary>StringSplitOptions.RemoveEmptyEntries combined with the trimming net48's Split lacks.</summary>
    internal readonly struct TrimmedSplit(StringSplitOptions options)
    {
        public StringSplitOptions Options { get; } = options;
        public static TrimmedSplit operator |(StringSplitOptions left, TrimmedSplit right) => new(left | right.Options);
    }
}

internal static class Net48Compat
{
    /// <summary>
    /// Keys are held weakly, so a text box that is collected drops its placeholder entry without
    /// explicit cleanup.
    /// </summary>
    static readonly ConditionalWeakTable<TextBox, string> placeholders = new();

    extension(Application)
    {
        /// <summary>net48 takes its DPI awareness from the application manifest, so nothing changes here.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(StringSplitOptions)
    {
        // Carries no flags of its own; combining it with | selects the trimming Split overload.
        public static QUAVARIO.TrimmedSplit TrimEntries => new(StringSplitOptions.None);
    }

    /// <summary>
    /// Parts are trimmed before the empty check, so whitespace-only parts are dropped too: "a, ,b"
    /// split on ',' with RemoveEmptyEntries | TrimEntries gives ["a","b"], and without
    /// RemoveEmptyEntries gives ["a","","b"].
    /// </summary>
    public static string[] Split(this string text, char[] separator, QUAVARIO.TrimmedSplit options) =>
        text.Split(separator).Select(part => part.Trim())
            .Where(part => part.Length > 0 || !options.Options.HasFlag(StringSplitOptions.RemoveEmptyEntries)).ToArray();

    extension(MailAddress)
    {
        public static bool TryCreate(string address, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out MailAddress? result)
        {
            // A malformed address throws FormatException and a null or empty one an
            // ArgumentException; both become false.
            try { result = new MailAddress(address); return true; }
            catch (FormatException) { result = null; return false; }
            catch (ArgumentException) { result = null; return false; }
        }
    }

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => placeholders.TryGetValue(box, out var text) ? text : "";
            // Add throws when the key already exists, so the old entry is removed first; null is
            // stored as "".
            set { placeholders.Remove(box); placeholders.Add(box, value ?? ""); }
        }
    }

    extension(MatchCollection matches)
    {
        // On net48 MatchCollection is only a non-generic collection, so LINQ needs Cast first.
        public IEnumerable<TResult> Select<TResult>(Func<Match, TResult> selector) => matches.Cast<Match>().Select(selector);
        public IEnumerable<TResult> Select<TResult>(Func<Match, int, TResult> selector) => matches.Cast<Match>().Select(selector);
        public IEnumerable<Match> Where(Func<Match, bool> predicate) => matches.Cast<Match>().Where(predicate);
    }
}
