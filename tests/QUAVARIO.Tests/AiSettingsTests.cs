/*
 * Checks the AI settings object and its JSON file store: defaults when the file is absent,
 * validation that refuses bad input before anything is written, encryption of the keys at rest,
 * and the rules for the local server address. Each test works in its own temporary folder. The
 * test never creates that folder itself, so Dispose checks that it exists before deleting it
 * recursively.
 */
using System.IO;

namespace QUAVARIO.Tests;

public class AiSettingsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so the GUID in this field gives each test
    /// its own settings file.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "quavario-settings-" + Guid.NewGuid().ToString("N"));
    string FilePath => Path.Combine(dir, "ki-einstellungen.json");
    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    [Fact]
    public void MissingFileGivesValidDefaults()
    {
        var settings = new AiSettingsStore(FilePath).Load();
        // Load falls back to defaults when the file is missing, and those defaults must already
        // pass Validate.
        settings.Validate();
        Assert.Equal(("Realtime", "Realtime", true), (settings.DefaultProvider, settings.SpeechProvider, settings.LiveRecognition));
        Assert.Equal(MedicationVocabulary.Defaults, settings.SpeechPrompt());
        // The default local address is the loopback host on port 1234 with the path normalized to
        // end in /v1/.
        Assert.Equal("http://127.0.0.1:1234/v1/", settings.LocalBaseAddress().ToString());
    }

    [Fact]
    public void ValidateRefusesBadMedicationListAndWhitespaceInKey()
    {
        var store = new AiSettingsStore(FilePath);
        // A valid first save gives a baseline, and the snapshot in saved later shows that every
        // refused save left the file byte for byte unchanged.
        store.Save(new AiSettings { OpenAiModel = "gpt-4.1-mini" });
        string saved = File.ReadAllText(FilePath);

        // One unknown name in the comma-separated list is enough to fail the whole list.
        var unknown = new AiSettings { MedicationNames = "Ramipril, Zaubertrank" };
        Assert.Throws<InvalidDataException>(() => store.Save(unknown));
        // Surrounding whitespace is trimmed, as the next test shows, but a space or newline inside
        // the key is refused.
        var spaced = new AiSettings { ApiKey = " sk-abc def\n" };
        Assert.Contains("Leerzeichen", Assert.Throws<InvalidDataException>(spaced.Validate).Message);
        Assert.Throws<InvalidDataException>(() => store.Save(spaced));
        // A model name made only of whitespace counts as missing.
        Assert.Throws<InvalidDataException>(() => new AiSettings { OpenAiModel = " " }.Validate());
        Assert.Equal(saved, File.ReadAllText(FilePath));
    }

    [Fact]
    public void KeysAreStoredEncryptedOnly()
    {
        var store = new AiSettingsStore(FilePath);
        store.Save(new AiSettings { ApiKey = "  sk-geheim-123  ", DeepgramKey = "dg-geheim-456", LocalToken = "lm-geheim-789" });
        string text = File.ReadAllText(FilePath);
        // No plaintext fragment of any key and no ApiKey property name may appear in the file.
        Assert.DoesNotContain("geheim", text);
        Assert.DoesNotContain("\"ApiKey\"", text);

        var loaded = store.Load();
        // Loading decrypts and trims, so the padded key comes back without its spaces.
        Assert.Equal(("sk-geheim-123", "dg-geheim-456", "lm-geheim-789"), (loaded.ApiKey, loaded.DeepgramKey, loaded.LocalToken));
        // A whitespace-only key maps to an empty protected value rather than an encrypted blank.
        loaded.ApiKey = "   ";
        Assert.Equal("", loaded.ProtectedApiKey);
    }

    [Theory]
    [InlineData("http://lmstudio.local:1234", "http://lmstudio.local:1234/v1/")]
    [InlineData(" https://192.168.1.5:8443/v1 ", "https://192.168.1.5:8443/v1/")]
    [InlineData("ftp://192.168.1.5/v1", null)]
    [InlineData("http://nutzer:pw@192.168.1.5:1234/v1", null)]
    [InlineData("http://192.168.1.5:1234/v1?x=1", null)]
    [InlineData("http://192.168.1.5:1234/api", null)]
    [InlineData("http://0.0.0.0:1234/v1", null)]
    [InlineData("192.168.1.5:1234", null)]
    public void LocalBaseAddressRules(string url, string? expected)
    {
        // Only http and https with an empty or /v1 path are accepted, trimmed and normalized to
        // end in /v1/. Other schemes, user info, a query, another path, the unspecified host and
        // input without a scheme all throw.
        var settings = new AiSettings { LocalServerUrl = url };
        if (expected is null) Assert.Throws<InvalidDataException>(() => settings.LocalBaseAddress());
        else Assert.Equal(expected, settings.LocalBaseAddress().ToString());
    }
}
