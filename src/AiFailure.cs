/*
 * Turns a local server's error body into one of a fixed set of category strings. Hint maps a
 * category to a German user message, and falls back to the HTTP status when the category is
 * "unknown". Save writes metadata about the failed request to a diagnostic JSON file and returns
 * its path, or "" when it cannot write. AiConnection calls all three in that order when a local
 * request fails.
 */
using System.Text.Json;
using System.Net.Http;
using System.IO;

namespace QUAVARIO;

public static class AiFailure {
    /// <summary>
    /// The message is taken from a string "error", from error.message, or from a root-level message
    /// when there is no "error" key. A non-object root or invalid JSON yields "unknown". The checks
    /// run in order and the first match wins, so "context too long, reduce max_tokens" gives
    /// context_limit, not output_limit. On the first check, &amp;&amp; binds tighter than ||, so
    /// either condition pair alone is enough.
    /// </summary>
    public static string Classify(string body) {
        string message;
        try {
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return "unknown";
            JsonElement error = root.TryGetProperty("error", out JsonElement value) ? value : root;
            message = (error.ValueKind == JsonValueKind.String ? error.GetString() : error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out JsonElement text) && text.ValueKind == JsonValueKind.String ? text.GetString() : "") ?? "";
        } catch (JsonException) {
            return "unknown";
        }
        string lower = message.ToLowerInvariant();
        if (lower.Contains("context") && new[] { "exceed", "overflow", "too long", "not enough", "longer", "greater", "maximum" }.Any(lower.Contains) || lower.Contains("n_keep") && lower.Contains("n_ctx")) return "context_limit";
        if (new[] { "out of memory", "insufficient memory", "failed to allocate", "cuda error", "vulkan error" }.Any(lower.Contains)) return "memory";
        if (new[] { "no models loaded", "model not found", "model does not exist", "model is not loaded" }.Any(lower.Contains)) return "model_unavailable";
        if ((lower.Contains("reasoning_effort") || lower.Contains("reasoning effort")) && new[] { "unsupported", "not supported", "invalid", "must be" }.Any(lower.Contains)) return "reasoning_parameter";
        if (new[] { "json_schema", "json schema", "response_format", "structured output", "grammar" }.Any(lower.Contains)) return "structured_output";
        if (lower.Contains("max_tokens") || lower.Contains("max_output_tokens")) return "output_limit";
        return "unknown";
    }

    /// <summary>
    /// Both "unknown" and any unrecognised category fall through to the status switch. For example,
    /// ("unknown", 502) yields the generic "not available" hint.
    /// </summary>
    public static string Hint(string category, int status) => category switch {
        "context_limit" => "Das Kontextfenster des geladenen Modells reicht für Gespräch, Prüfauftrag und Antwort nicht aus. In LM Studio das Modell mit größerer Kontextlänge neu laden. Das Gespräch wurde nicht gekürzt.",
        "memory" => "LM Studio meldet ein Speicher- oder Grafikproblem. Nicht benötigte Modelle entladen und das Auswertungsmodell erneut laden.",
        "model_unavailable" => "Das konfigurierte Modell ist nicht geladen oder nicht verfügbar. Modell-ID unter Konfiguration mit LM Studio abgleichen.",
        "reasoning_parameter" => "Das Modell lehnt die Einstellung reasoning_effort ab. Die gewählte Modell-ID und deren Einstellungen in LM Studio prüfen.",
        "structured_output" => "LM Studio lehnt das strukturierte JSON-Ausgabeformat ab. Ein Modell mit Unterstützung für strukturierte Ausgaben verwenden und die LM-Studio-Laufzeit prüfen.",
        "output_limit" => "LM Studio lehnt die angeforderte Antwortlänge ab. Kontextlänge und Modellgrenzen in LM Studio prüfen.",
        _ => status switch {
            400 => "LM Studio hat die Anfrage abgelehnt; die genaue Ursache konnte nicht sicher eingeordnet werden.",
            401 => "Zugriffstoken ungültig oder abgelaufen. Konfiguration prüfen.",
            403 => "Zugriff nicht freigegeben. Berechtigungen in LM Studio prüfen.",
            404 => "Modell oder Serverpfad nicht verfügbar. Modellname und Serveradresse prüfen.",
            429 => "LM Studio ist ausgelastet oder begrenzt die Anfragen. Später erneut versuchen.",
            _ => "LM Studio ist derzeit nicht verfügbar. Bitte später erneut versuchen."
        }
    };

    /// <summary>
    /// Every call overwrites the same file, so only the latest failure is kept. The record holds
    /// only metadata, never the prompt or the server's message text. Only IO and access errors are
    /// swallowed and returned as "". Any other exception propagates to the caller.
    /// </summary>
    public static string Save(int status, string category, string model, int requestNumber, int requestCharacters, string? directory = null) {
        try {
            directory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUAVARIO", "Diagnose");
            Directory.CreateDirectory(directory);
            string file = Path.Combine(directory, "letzter-ki-fehler.json");
            File.WriteAllText(file, JsonSerializer.Serialize(new {
                createdAt = DateTimeOffset.Now,
                Provider = "LM Studio",
                status,
                category,
                model,
                requestNumber,
                requestCharacters,
                appVersion = typeof(AiFailure).Assembly.GetName().Version?.ToString()
            }, new JsonSerializerOptions { WriteIndented = true }));
            return file;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return "";
        }
    }
}
