/*
 * Decides whether the QUAVARIO license may be used. Saved credentials are checked for format and
 * posted as JSON to the license endpoint, and a plausible positive reply is cached. Any 5xx, 408,
 * 429, timeout or transport failure falls back to Offline, which accepts the cached confirmation
 * for a limited time. Clear refusals or malformed replies clear the cache instead. The third
 * LicenseState flag is set only when the offline cache is used.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;

namespace QUAVARIO;

/// <summary>Verbindliche QUAVARIO-Freischaltung; live über die Webapp, begrenzt offline bestätigt.</summary>
public sealed class LicenseService : IDisposable
{
    public const string Endpoint = "https://licensing.example/quavario-license-check.php";
    private readonly HttpClient client;
    private readonly LicenseStore store;
    private readonly Func<DateTimeOffset> now;

    public LicenseService(LicenseStore store, HttpMessageHandler? handler = null,
                          Func<DateTimeOffset>? clock = null)
    {
        this.store = store;
        // Every time comparison in this class goes through this clock.
        now = clock ?? (() => DateTimeOffset.UtcNow);
        // Redirects are not followed, so a 3xx reply is not a success status and is handled like a
        // refusal in ValidateAsync.
        client = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            // A request that runs longer than 12 seconds is cancelled, and ValidateAsync treats
            // that like an unreachable server.
            Timeout = TimeSpan.FromSeconds(12)
        };
    }

    /// <summary>
    /// Email must round-trip through MailAddress unchanged, and the key must match the exact QUAVARIO
    /// pattern with no trailing newline.
    /// </summary>
    public static bool CredentialsValid(LicenseCredentials c) =>
        c.Email.Length <= 254 && System.Net.Mail.MailAddress.TryCreate(c.Email, out var a)
        && a.Address == c.Email
        && Regex.IsMatch(c.Key, @"\AQUAVARIO-[A-Z2-9]{4}-[A-Z2-9]{4}-[A-Z2-9]{4}\z");

    public async Task<LicenseState> ValidateAsync(CancellationToken token = default)
    {
        var credentials = store.LoadCredentials();
        // Missing or malformed credentials never reach the network and leave the cache untouched.
        if (credentials == null || !CredentialsValid(credentials))
            return new LicenseState(false,
                "Bitte E-Mail und QUAVARIO-Lizenznummer unter Konfiguration → QUAVARIO-Lizenz eintragen.", false);
        try
        {
            using var response = await client.PostAsJsonAsync(
                Endpoint,
                new { email = credentials.Email, key = credentials.Key },
                token);
            // Temporary server trouble (any 5xx, 408 or 429) keeps an earlier confirmation usable
            // instead of revoking it.
            if ((int)response.StatusCode >= 500 || response.StatusCode is
                HttpStatusCode.RequestTimeout or (HttpStatusCode)429)
                return Offline(credentials);
            if (!response.IsSuccessStatusCode)
            {
                // Any other non-success, including 4xx refusals and redirects, removes the cached
                // confirmation, so offline use ends at once.
                store.ClearCache();
                return new LicenseState(false,
                    "QUAVARIO-Lizenz nicht gültig oder Konto nicht aktiv. Bitte Angaben im Benutzerkonto prüfen.",
                    false);
            }
            // The body is buffered with a 16 KB limit before it is parsed as JSON.
            await response.Content.LoadIntoBufferAsync(16 * 1024);
            var reply = await response.Content.ReadFromJsonAsync<LicenseReply>(token);
            if (reply == null || !reply.Valid)
            {
                store.ClearCache();
                return new LicenseState(false, "Die QUAVARIO-Lizenz ist abgelaufen oder nicht gültig.", false);
            }
            // The reply must name the same customer, compared case-insensitively, and must expire
            // after its check time. Its check time must also lie within five minutes of the local
            // clock, so a local 12:00 accepts a CheckedAt between 11:55 and 12:05.
            if (reply.ExpiresAt == null || reply.CheckedAt == null
                || !string.Equals(reply.CustomerEmail, credentials.Email, StringComparison.OrdinalIgnoreCase)
                || reply.ExpiresAt <= reply.CheckedAt
                || reply.CheckedAt > now().AddMinutes(5)
                || reply.CheckedAt < now().AddMinutes(-5))
            {
                store.ClearCache();
                return new LicenseState(false,
                    "Lizenzantwort oder Systemzeit nicht plausibel. Bitte Datum/Uhrzeit und Lizenz prüfen.", false);
            }
            // Stores the server check time, the expiry and the local time, which Offline later
            // checks against.
            store.SaveCache(new LicenseCache(credentials, reply.CheckedAt.Value, reply.ExpiresAt.Value, now()));
            // One second is subtracted so that an expiry at exactly midnight shows the previous
            // day, the last day of validity.
            return new LicenseState(true, $"QUAVARIO-Lizenz gültig bis {reply.ExpiresAt.Value.AddSeconds(-1):dd.MM.yyyy}.",
                false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Reached only when the cancellation came from the 12-second timeout; a cancellation
            // by the caller's token propagates.
            return Offline(credentials);
        }
        catch (HttpRequestException)
        {
            return Offline(credentials);
        }
        catch (System.Text.Json.JsonException)
        {
            // An unparsable body counts as a bad answer, not as an outage, so the cache is
            // cleared.
            store.ClearCache();
            return new LicenseState(false,
                "Die Antwort des Lizenzservers ist ungültig. Bitte erneut prüfen.", false);
        }
    }

    private LicenseState Offline(LicenseCredentials credentials)
    {
        var cache = store.LoadCache();
        var current = now();
        // Rejects a clock more than five minutes behind the last seen or confirmed time, which
        // suggests it was set back. Offline use also ends at the expiry or seven days after
        // confirmation, whichever comes first. For example, a confirmation at day 0, 10:00 with an
        // expiry a month later allows offline use until day 7, 10:00.
        if (cache == null
            || cache.Credentials != credentials
            || current < cache.LastSeen.AddMinutes(-5)
            || current < cache.ConfirmedAt.AddMinutes(-5)
            || current >= cache.ExpiresAt
            || current >= cache.ConfirmedAt.AddDays(7))
            return new LicenseState(false,
                "Lizenzserver nicht erreichbar. Bitte Internetverbindung herstellen und Lizenz erneut prüfen. Die Offline-Frist ist abgelaufen oder es liegt keine bestätigte Lizenz vor.",
                false);
        // LastSeen only moves forward, so each offline success raises the lower bound for later
        // clock checks.
        store.SaveCache(cache with { LastSeen = current > cache.LastSeen ? current : cache.LastSeen });
        return new LicenseState(true,
            "Lizenzserver nicht erreichbar · bestätigte Lizenz wird vorübergehend offline genutzt.", true);
    }

    /// <summary>
    /// Disposing the client also disposes its handler, including an injected one.
    /// </summary>
    public void Dispose() => client.Dispose();
}
