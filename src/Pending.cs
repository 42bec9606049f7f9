// TEMPORARY: placeholders so the tree compiles while the real classes are written. Each helper
// deletes its own block when its real class lands. This file must be gone before the final commit.
using System.Net.WebSockets;
namespace QUAVARIO
{
    // [issue4] RealtimeClient / RealtimeLiveTranscriber
    public sealed class RealtimeClient : IDisposable, IAsyncDisposable
    {
        public RealtimeClient(AiSettings settings, Func<Uri, string, CancellationToken, Task<WebSocket>>? connector = null, bool testing = false) => throw new NotImplementedException();
        public static void RequireKey(AiSettings settings) => throw new NotImplementedException();
        public static object TextItem(string role, string text) => throw new NotImplementedException();
        public long InputTokens => 0; public long OutputTokens => 0;
        public Task<string> RespondAsync(string instructions, object[] items, CancellationToken token) => throw new NotImplementedException();
        public Task TestConnectionAsync(CancellationToken token) => throw new NotImplementedException();
        public void Dispose() { }
        public ValueTask DisposeAsync() => default;
    }
    public sealed class RealtimeLiveTranscriber : ILiveTranscriber
    {
        public RealtimeLiveTranscriber(AiSettings settings, IProgress<string> text, IProgress<string> status, Func<Uri, string, CancellationToken, Task<WebSocket>>? connect = null) => throw new NotImplementedException();
        public bool CompletedSuccessfully => false;
        public void AddAudio(byte[] buffer, int count) { }
        public Task CompleteAsync() => Task.CompletedTask;
        public ValueTask DisposeAsync() => default;
    }
    // [issue5] PrivacyNoticeStore / PrivacyNoticeForm / UpdateRelease / VerifyManifest
    public sealed class PrivacyNoticeStore { public PrivacyNoticeStore(string? directory = null) { } public bool IsCurrent() => false; public void Acknowledge() { } }
    public sealed class PrivacyNoticeForm : Form { public PrivacyNoticeForm(bool consent = false) { } }
    public sealed record UpdateRelease(string Version, int Build, string Url, long Size, string Sha256);
    public sealed partial class UpdateService { public UpdateRelease VerifyManifest(string text) => throw new NotImplementedException(); }
    // [issue3] DocumentNumbers
    public static class DocumentNumbers
    {
        public static string NormalizeNumberWords(string word) => word;
        public static string Normalize(string number) => number;
        public static IEnumerable<string> Extract(string text, bool convertWords) => [];
        public static string PreserveShortYears(string evidence, string paragraph) => paragraph;
        public static string WithoutSupportedHalfHour(string evidence, string text) => text;
    }
}
namespace QUAVARIO
{
    // [issue7] Program.Main
    internal static class Program { [STAThread] static void Main() { } }
}
