/*
 * Checks an OpenAI setup in stages and turns each outcome into a pass/fail result carrying a
 * user-facing message instead of letting errors escape the try block. A realtime client in testing
 * mode connects first. If the default provider is Realtime, a second, non-testing session is
 * checked. Otherwise a GET on the configured model's endpoint confirms that the key can reach the
 * text model. All steps share one linked token capped at 35 seconds, and `stage` records how far
 * the test got so every failure message names that step.
 */
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text.Json;

namespace QUAVARIO;

public static class OpenAiConnectionTest
{
    /// <summary>
    /// The same hint serves both the HTTP path and the realtime error-code path whenever the server
    /// reports `incorrect_hostname`.
    /// </summary>
    private static string RegionHint(string host) =>
        $"Der Endpunkt {host} passt nicht zum Projekt dieses API-Keys. " +
        "Auf beiden Rechnern denselben Key und dieselbe Region einstellen. Europa setzt ein dafür freigeschaltetes API-Projekt voraus. Die Region ausdrücklich auswählen und erneut testen; kein automatischer Wechsel.";


    public static async Task<OpenAiConnectionResult> RunAsync(
        AiSettings settings,
        CancellationToken token,
        Func<Uri, string, CancellationToken, Task<WebSocket>>? connector = null,
        HttpMessageHandler? handler = null)
    {
        // The host follows only the Europe flag and is embedded in every result message, success
        // or failure.
        var host = settings.Europe ? "eu.api.openai.com" : "api.openai.com";
        // Stays at the speech-recognition label until the first client succeeds, so an exception
        // there is reported against that step.
        var stage = "Spracherkennung";
        try
        {
            // Reassigning `settings` makes validation, the key check and the MedicationHints
            // change below apply to the object returned by Copy.
            settings = settings.Copy();
            settings.Validate();
            RealtimeClient.RequireKey(settings);
            // An authentication test must never transmit patient context.
            settings.MedicationHints = false;
            // Cancellation by the caller and the 35-second timeout both surface as
            // OperationCanceledException, which maps to the "aborted or timed out" message.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(TimeSpan.FromSeconds(35));

            await using (var client = new RealtimeClient(settings, connector, testing: true))
                await client.TestConnectionAsync(cts.Token);
            stage = "Befundauswertung (Spracherkennung erfolgreich)";
            if (settings.DefaultProvider == "Realtime")
            {
                await using var client = new RealtimeClient(settings, connector, testing: false);
                await client.TestConnectionAsync(cts.Token);
                return new OpenAiConnectionResult(true,
                    "Verbunden mit " + host + ". Spracherkennung und GPT-Realtime-Sitzung erfolgreich eingerichtet. Keine Aufnahme und keine Befundgenerierung ausgeführt.");
            }

            // With redirects disabled, a 3xx answer is not followed and counts as a failure
            // because IsSuccessStatusCode accepts only 2xx codes.
            handler ??= new HttpClientHandler { AllowAutoRedirect = false };
            using var http = new HttpClient(handler);
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiKey);
            // The model name is escaped as one path segment, so a name containing "/" is sent as
            // %2F rather than adding a path level.
            using var response = await http.GetAsync(
                "https://" + host + "/v1/models/" + Uri.EscapeDataString(settings.OpenAiModel), cts.Token);
            if (response.IsSuccessStatusCode)
                return new OpenAiConnectionResult(true,
                    $"Verbunden mit {host}. Spracherkennung eingerichtet; Textmodell {settings.OpenAiModel} zugänglich. " +
                    "Die eigentliche Textgenerierung und das Guthaben wurden nicht getestet.");
            // Missing properties (KeyNotFoundException), a non-object or non-string value
            // (InvalidOperationException) or a non-JSON body (JsonException) leave `code` null,
            // which selects the plain HTTP status message.
            string? code = null;
            try
            {
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cts.Token));
                code = doc.RootElement.GetProperty("error").GetProperty("code").GetString();
            }
            catch (JsonException) { }
            catch (KeyNotFoundException) { }
            catch (InvalidOperationException) { }
            // For example, a 401 without `incorrect_hostname` yields "HTTP 401. Key,
            // Modellberechtigung und Projektregion prüfen."
            return new OpenAiConnectionResult(false,
                stage + " · " + host + ": " + (code == "incorrect_hostname"
                    ? RegionHint(host)
                    : $"HTTP {(int)response.StatusCode}. Key, Modellberechtigung und Projektregion prüfen."));
        }
        catch (OperationCanceledException) { return new OpenAiConnectionResult(false, stage + " · " + host + ": Test abgebrochen oder Zeitüberschreitung. Internet, Proxy und Firewall prüfen."); }
        catch (WebSocketException) { return new OpenAiConnectionResult(false, stage + " · " + host + ": WebSocket-Verbindung fehlgeschlagen. Key, Projektregion, Proxy und Firewall prüfen."); }
        catch (IOException ex) when (ex.Data["RealtimeCode"] is string realtimeCode)
        {
            // The filter matches only IOExceptions carrying a string RealtimeCode; any other
            // IOException falls through to the generic catch below.
            var message = realtimeCode switch
            {
                "invalid_api_key" => "API-Key ungültig. Den Key für dieses API-Projekt neu eingeben.",
                "incorrect_hostname" => RegionHint(host),
                "rate_limit_exceeded" or "insufficient_quota" => "Nutzungslimit oder Guthaben prüfen.",
                "model_not_found" => "Das benötigte Modell ist für dieses API-Projekt nicht verfügbar.",
                _ => "OpenAI hat die Sitzung abgelehnt. Modellberechtigung und Projektregion prüfen.",
            };
            return new OpenAiConnectionResult(false, stage + " · " + host + ": " + message);
        }
        catch (Exception) { return new OpenAiConnectionResult(false, stage + " · " + host + ": Verbindung nicht bestätigt. API-Key, Modell, Netzwerk und Projektregion prüfen."); }
    }
}
