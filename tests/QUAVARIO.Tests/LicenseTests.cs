/*
 * Runs LicenseService against a LicenseStore in a temporary folder, with ReplyHandler standing in
 * for the licence server. Each test chooses the server's reply and can inspect the requests that
 * were sent. Only refusals are covered: malformed credentials never reach the server, a refusing
 * or unparsable reply clears the cached licence, an unreachable server without a cache refuses,
 * and saving new credentials drops the cache. The assembly attribute turns off parallel execution
 * for every test in the assembly, including those that change environment variables.
 */
using System.IO;
using System.Net;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QUAVARIO.Tests;

// Refusal paths only: no test produces a valid licence.
public class LicenseTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, which Dispose
    /// removes afterwards.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "quavario-licence-" + Guid.NewGuid().ToString("N"));
    readonly LicenseCredentials good = new("praxis@example.org", "QUAVARIO-AB2C-DE3F-GH4J");
    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    /// <summary>
    /// Blocks on the validation, and the using statement disposes the service after each check.
    /// </summary>
    LicenseState Check(LicenseStore store, ReplyHandler handler)
    {
        using var service = new LicenseService(store, handler);
        return service.ValidateAsync().GetAwaiter().GetResult();
    }

    [Fact]
    public void MalformedCredentialsAreRefusedWithoutAskingTheServer()
    {
        var store = new LicenseStore(dir);
        var handler = new ReplyHandler(_ => throw new InvalidOperationException("must not be called"));
        // With no credentials stored at all, the message points the user to the licence settings.
        Assert.Contains("Konfiguration → QUAVARIO-Lizenz", Check(store, handler).Message);
        foreach (var bad in new LicenseCredentials[] { new("praxis@example.org", "QUAVARIO-ab2c-DE3F-GH4J"),
                     new("praxis@example.org", good.Key + "\n"), new("Praxis <praxis@example.org>", good.Key) })
        {
            store.SaveCredentials(bad);
            Assert.False(Check(store, handler).Valid);
        }
        // No recorded request proves the format check happens before any network call.
        Assert.Empty(handler.Requests);
    }

    [Theory]
    [InlineData(403, "{}", "nicht gültig oder Konto nicht aktiv")]
    [InlineData(200, "{\"valid\":false}", "abgelaufen oder nicht gültig")]
    [InlineData(200, "<html>kein json", "Antwort des Lizenzservers ist ungültig")]
    public void ServerRefusalClearsTheCache(int status, string body, string message)
    {
        var store = new LicenseStore(dir);
        store.SaveCredentials(good);
        var now = DateTimeOffset.UtcNow;
        // The cache stays valid for 30 more days, so only the server's reply can be what clears
        // it.
        store.SaveCache(new LicenseCache(good, now, now.AddDays(30), now));
        var handler = new ReplyHandler(_ => new HttpResponseMessage((HttpStatusCode)status)
        { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") });

        var state = Check(store, handler);
        Assert.False(state.Valid);
        Assert.Contains(message, state.Message);
        Assert.Null(store.LoadCache());
        var request = Assert.Single(handler.Requests);
        // Exactly one request is sent, and it is a POST to the service's fixed endpoint.
        Assert.Equal((HttpMethod.Post, LicenseService.Endpoint), (request.Method, request.RequestUri!.ToString()));
    }

    [Fact]
    public void UnreachableServerWithoutConfirmedCacheIsRefused()
    {
        var store = new LicenseStore(dir);
        store.SaveCredentials(good);
        // An HttpRequestException from the handler stands in for a refused connection; no cache
        // was ever saved.
        var state = Check(store, new ReplyHandler(_ => throw new HttpRequestException("Verbindung abgelehnt")));
        Assert.False(state.Valid);
        Assert.Contains("Lizenzserver nicht erreichbar", state.Message);
    }

    [Fact]
    public void SavingCredentialsClearsTheCache()
    {
        var store = new LicenseStore(dir);
        var now = DateTimeOffset.UtcNow;
        store.SaveCache(new LicenseCache(good, now, now.AddDays(30), now));
        Assert.NotNull(store.LoadCache());
        // The record's with-expression changes only Email, and that change alone is enough to drop
        // the cache.
        store.SaveCredentials(good with { Email = "andere@example.org" });
        Assert.Null(store.LoadCache());
        Assert.Equal("andere@example.org", store.LoadCredentials()!.Email);
    }
}
